/*
 * Pairs an Order with its order_id kept as a string.
 */

namespace Resto.Front.Api.TitanPosPlugin
{
	public class OrderRequest
	{
		public string order_id { get; set; }
		public Order order { get; set; }
	}
}
