/*
 * Pairs an Order with its order_id kept as a string.
 */
using Resto.Front.Api.Data.Menu;

namespace Resto.Front.Api.TitanPosPlugin
{
	public class OrderRequest
	{
		public string order_id { get; set; }
		public Order order { get; set; }
	}
}
