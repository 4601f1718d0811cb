/*
 * Describes a sale line: price, quantity, discount, total and tax, a Code holding barcode, name
 * and integer type, and optional SI and UKZ mark strings.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
	public class Item
	{		
		public decimal Price { get; set; }

		public decimal Quantity { get; set; }

		public Code Goods { get; set; }

		public decimal DiscountSum { get; set; }

		public decimal TotalSum { get; set; }

		public string Tax { get; set; }

		public string MarkSI { get; set; }
		public string MarkUKZ { get; set; }
	}
}
