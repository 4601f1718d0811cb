namespace Resto.Front.Api.TitanPosPlugin
{
    public class Deposit : Message
    {
        public int Number { get; set; }

        public string Position { get; set; }

        public string UID { get; set; }
    }
}
