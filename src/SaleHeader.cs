/*
 * Carries the same fields as Header, but trade_point_name has no default value, so it stays null
 * until assigned. The two types are unrelated, so neither can be passed where the other is
 * expected.
 */
using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class SaleHeader
    {
        public string cashier { get; set; }
        public string currency { get; set; }
        public string company_name { get; set; }
        public DateTime date_time { get; set; }
        public int device_id { get; set; }
        public int number { get; set; }
        public string serial_number { get; set; }
        public int tax_number { get; set; }
        public string trade_point_name { get; set; }
        public string type_id { get; set; }
        public string uid { get; set; }
        public int shift_number { get; set; }
    }
}
