using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// One tender; TypeFlag picks the payment kind and Sum is its amount.
    /// </summary>
    public class Payment
    {
        public int TypeFlag { get; set; }
        public decimal Sum { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Sale or refund receipt; Refund true turns the same shape into a money back document.
    /// </summary>
    public class Sale : Message
    {
        /// <summary>
        /// Header here is free text, not the Header class.
        /// </summary>
        public string Header { get; set; }
        public List<Item> Lines { get; set; }
        public List<Payment> Payments { get; set; }
        public decimal DiscountSum { get; set; }
        public string Footer { get; set; }
        public bool Refund { get; set; }
        /// <summary>
        /// Nullable, so it is left out unless the sale is made for a third party.
        /// </summary>
        public decimal? UnpThirdParty { get; set; }
        public decimal TotalSum { get; set; }
        public string Number { get; set; }
    }

    /// <summary>
    /// Totals come back as strings, so the caller must parse them with a culture before doing
    /// arithmetic.
    /// </summary>
    public class Totals
    {
        public string cash { get; set; }
        public string cashless { get; set; }
        public string sum { get; set; }
        public string other { get; set; }
    }

    public class SaleData
    {
        public Sale sale { get; set; }
        public SaleComments comments { get; set; }
    }

    public class SaleComments
    {
        public HeaderComments header { get; set; }
    }

    public class HeaderComments 
    {
        public BlockComments top { get; set; }
        public BlockComments doc { get; set; }
        public BlockComments info { get; set; }
    }

    /// <summary>
    /// Text printed before and after one header block; either side may be null.
    /// </summary>
    public class BlockComments
    {
        public string before { get; set; }
        public string after { get; set; }
    }
}
