using Resto.Front.Api.V9Preview5;
using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Receipt header for orders; trade_point_name defaults to TitanPosApi.tradeName whenever a
    /// Header is created, while SaleHeader has no default.
    /// </summary>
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
        /// Set when the object is built, so changes to tradeName made afterwards do not reach
        /// existing headers.
        /// </summary>
        public string trade_point_name { get; set; } = TitanPosApi.tradeName;
        public string type_id { get; set; }
        public string uid { get; set; }
    }

    /// <summary>
    /// Reply to a cash deposit, carrying the document number and UID the device assigned.
    /// </summary>
    public class Deposit : Message
    {
        public int Number { get; set; }
        public string Position { get; set; }
        public string UID { get; set; }
    }

    public class CertificateResponse : Message
    {
        public bool CertificateState { get; set; }
    }

    /// <summary>
    /// Same fields as Header but with no trade point default, so the caller must set every field.
    /// </summary>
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

    /// <summary>
    /// Cash held in the drawer for one currency.
    /// </summary>
    public class CashCounter
    {
        public decimal cash { get; set; }
        public string currency { get; set; }
    }

}
