/*
 * Header block of an Order: cashier, company, currency, timestamp, device, shift and tax numbers,
 * serial, type and uid.
 */
using System;

namespace Resto.Front.Api.TitanPosPlugin
{
	public class Header
	{
		public string cashier { get; set; }

		public string company_name { get; set; }

		public string currency { get; set; }

		public DateTime date_time { get; set; }

		public int device_id { get; set; }

		public int number { get; set; }

		public string serial_number { get; set; }

		public int shift_number { get; set; }

		public int tax_number { get; set; }

		/// <summary>
		/// Takes TitanPosApi.tradeName as it is when each Header is constructed; later changes to
		/// it don't reach existing headers.
		/// </summary>
		public string trade_point_name { get; set; } = TitanPosApi.tradeName;

		public string type_id { get; set; }

		public string uid { get; set; }
	}
}
