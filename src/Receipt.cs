/*
 * Extends Message with a type string and a Sale as content.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
	public class Receipt : Message
	{
		public string type { get; set; }
        public Sale content { get; set; }
    }
}
