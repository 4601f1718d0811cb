/*
 * Plain property containers for the data passed to and from the TitanPos side. A Sale holds header
 * totals, an optional Customer, a list of Payment entries and a list of Item lines. Each Item
 * points to its Goods and to any MarkCode entries attached to it. StateSKO is a separate snapshot
 * read back through TitanPosApi and shown by the plugin's information button. No type here checks
 * or computes anything, so every total is only as correct as the code that fills it.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class Payment
    {
        public string DeviceType { get; set; }

        public int TypeFlag { get; set; }

        public decimal Sum { get; set; }
        public string Description { get; set; }

    }

    public class Customer
    {
        public string Name { get; set; }

        public string INN { get; set; }
    }

    public class Goods
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
    }

    public class ClassifierCode
    {
        public string Value { get; set; }
    }



    /// <summary>
    /// Quantities come in two forms here: RequestedQuantity and TotalBoxQuantity are strings, while
    /// Quantity is a decimal, so callers must convert between them themselves.
    /// </summary>
    public class MarkCode
    {
        public MarkType MarkType { get; set; }
        public ClassifierCode ClassifierCode { get; set; }
        public string GroupIds { get; set; }
        public string RequestedQuantity { get; set; }
        public string TotalBoxQuantity { get; set; }
        public bool FractionalQuantityEnabled { get; set; }
        public string ItemFullName { get; set; }
        public string URL { set; get; }
        public decimal Quantity { get; set; }
        public string Units { get; set; }
        public string RawCode { get; set; }
    }

    public enum MarkType
    {
        None,
        UKZ,
        SI
    }





    public class Sale
    {

        /// <summary>
        /// Nullable, so an absent value stays null instead of defaulting to 0.
        /// </summary>
        public int? Result { get; set; }
        public string Session { get; set; }
        public DateTime DateCreate { get; set; }
        public string DateType { get; set; }
        public string Number { get; set; }
        public string Cashier { get; set; }
        public decimal TotalSum { get; set; }
        public decimal OriginTotalSum { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal? Paysum { get; set; }
        public Customer Customer { get; set; }
        public List<Payment> Payments { get; set; }
        public bool Refund { get; set; }
        public List<Item> Lines { get; set; }
    }



    public class Item
    {
        public Goods Goods { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal TotalSum { get; set; }
        public decimal DiscountSum { get; set; }
        public List<MarkCode> MarkCodes { get; set; }
    }

    


    /// <summary>
    /// The information menu button shows TotalSum as income for the current shift, DocNumber as the
    /// last UID and FirstDocNumber as the count of unsent documents; a null field prints as empty
    /// text there.
    /// </summary>
    public class StateSKO
    {
        public int? FirstDocNumber { get; set; }
        public decimal TotalSum { get; set; }
        public int? DocNumber { get; set; }
        public int? DocsCount { get; set; }
    }
}
