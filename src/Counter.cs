/*
 * Carries shift totals as count and sum pairs for cancels, corrections, deposits, money backs,
 * rollbacks, sales and withdraws, plus income, currency and separate cash and cashless sales sums.
 * Property names are snake_case and Newtonsoft uses them unchanged, so JSON keys are written with
 * the same spelling.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class Counter
    {
        public int cancels_count { get; set; }

        public decimal cancels_sum { get; set; }

        public int corrections_count { get; set; }

        public decimal corrections_sum { get; set; }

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
