namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Shift counters in snake_case JSON names; counts are whole numbers, sums are decimal so money
    /// keeps its exact value.
    /// </summary>
    public class Counter
    {
        public int cancels_count { get; set; }

        public decimal cancels_sum { get; set; }

        public int corrections_count { get; set; }

        public decimal corrections_sum { get; set; }

        /// <summary>
        /// Each counter covers a single currency, named here.
        /// </summary>
        public string currency { get; set; }

        public int deposits_count { get; set; }

        public decimal deposits_sum { get; set; }

        public decimal income { get; set; }

        public int money_backs_count { get; set; }

        public decimal money_backs_sum { get; set; }

        public int rollbacks_count { get; set; }

        public decimal rollbacks_sum { get; set; }

        public decimal sales_cash_sum { get; set; }

        public decimal sales_cashless_sum { get; set; }

        public int sales_count { get; set; }

        public decimal sales_sum { get; set; }

        public int withdraws_count { get; set; }

        public decimal withdraws_sum { get; set; }
    }

}
