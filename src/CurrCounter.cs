/*
 * Describes one currency's block of shift counters: count and sum pairs for sales, refunds,
 * rollbacks, cancels, corrections, deposits, withdraws and orders, separate counters for SI and
 * UKZ marked goods, and nested auxiliary, department, tax and expanded breakdowns. Report holds a
 * list of these in CurrCounters.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class CurrCounter
    {
        public decimal AdvanceSum { get; set; }

        public List<AuxTotal> AuxTotals { get; set; }

        public List<AuxTotalsCheck> AuxTotalsCheck { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft fills these lists with JSON tokens or primitive values
        /// rather than a model class.
        /// </summary>
        public List<object> AuxTotalsRefund { get; set; }

        public List<object> AuxTotalsRollback { get; set; }

        public int CancelCount { get; set; }

        public decimal CancelSum { get; set; }

        public int CorrectionCount { get; set; }

        public decimal CorrectionSum { get; set; }

        public string CurrencyName { get; set; }

        /// <summary>
        /// DepartamentsRefunds, DepartamentsTotals and TaxTotals declare no members, so any fields
        /// inside these JSON objects are dropped on deserialization and only presence or null is
        /// kept.
        /// </summary>
        public DepartamentsRefunds DepartamentsRefunds { get; set; }

        public DepartamentsTotals DepartamentsTotals { get; set; }

        /// <summary>
        /// DepositCount and WithdrawCount are declared decimal, while the other counts are int.
        /// </summary>
        public decimal DepositCount { get; set; }

        public decimal DepositSum { get; set; }

        public decimal DiscountSum { get; set; }

        public int Index { get; set; }

        public int IssuingCashCount { get; set; }

        public decimal IssuingCashSum { get; set; }

        /// <summary>
        /// The SI and UKZ counters match the two MarkType values other than None that
        /// MarkHelper.CheckMark returns.
        /// </summary>
        public int MarkSIMoneyBackCount { get; set; }

        public int MarkSIRollbackCount { get; set; }

        public int MarkSISaleCount { get; set; }

        public decimal MarkSISaleSum { get; set; }

        public int MarkUKZMoneyBackCount { get; set; }

        public int MarkUKZRollbackCount { get; set; }

        public int MarkUKZSaleCount { get; set; }

        public decimal MarkUKZSaleSum { get; set; }

        public int MoneyBackCount { get; set; }

        public decimal MoneyBackSum { get; set; }

        public int OrdersCancelCount { get; set; }

        public decimal OrdersCancelSum { get; set; }

        public int OrdersClosedCount { get; set; }

        public decimal OrdersClosedSum { get; set; }

        public int OrdersCorrectionCount { get; set; }

        public decimal OrdersCorrectionSum { get; set; }

        public int OrdersCount { get; set; }

        public bool OrdersEnabled { get; set; }

        public int OrdersMovedCount { get; set; }

        public decimal OrdersMovedSum { get; set; }

        public decimal OrdersSum { get; set; }

        /// <summary>
        /// Wraps the ExpandedReportList rows.
        /// </summary>
        public RExpanded RExpanded { get; set; }

        public int RollbackCount { get; set; }

        public decimal RollbackSum { get; set; }

        /// <summary>
        /// Cash, cashless and other sale sums are kept apart from the SaleSum total.
        /// </summary>
        public decimal SaleCashSum { get; set; }

        public decimal SaleCashlessSum { get; set; }

        public int SaleCount { get; set; }

        public decimal SaleOtherSum { get; set; }

        public decimal SaleSum { get; set; }

        public decimal SurchargeSum { get; set; }

        public decimal TaxTotalSum { get; set; }

        public TaxTotals TaxTotals { get; set; }

        public int ThirdPartyCancelCount { get; set; }

        public decimal ThirdPartyCancelSum { get; set; }

        public int ThirdPartyCount { get; set; }

        public decimal ThirdPartySum { get; set; }

        public decimal WithdrawCount { get; set; }

        public decimal WithdrawSum { get; set; }
    }
}
