namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Receipt line; TotalSum is given by the caller, not computed from Price, Quantity and
    /// DiscountSum.
    /// </summary>
    public class Item
    {
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public Code Goods { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal TotalSum { get; set; }
        public string Tax { get; set; }
        /// <summary>
        /// Marking codes, left null for goods without marking.
        /// </summary>
        public string MarkSI { get; set; }
        public string MarkUKZ { get; set; }
    }
}
