/*
 * Describes an order by number, header, item list, table and place.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
	public class Order
	{
		public int number { get; set; }
		public Header header { get; set; }
		public List<Item> items { get; set; }

		public int table { get; set; }
		public int place { get; set; }
	}
}
