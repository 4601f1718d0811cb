namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Receipt reply; type names the document kind and content holds its body.
    /// </summary>
    public class Receipt : Message
    {
        public string type { get; set; }
        public Sale content { get; set; }
    }
}
