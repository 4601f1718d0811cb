/*
 * Holds a cash amount together with its currency as a string.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
	public class CashCounter
	{
		public decimal cash { get; set; }
		public string currency { get; set; }
	}
}
