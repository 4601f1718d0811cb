/*
 * One payment: a sum, a description and an integer TypeFlag.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
	public class Payment
	{
		public int TypeFlag { get; set; }

		public decimal Sum { get; set; }

		public string Description { get; set; }
	}
}
