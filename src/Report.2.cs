using System;
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class AuxTotal
    {
        public string Description { get; set; }

        public decimal Sum { get; set; }

        public int TypeFlag { get; set; }

    }

    public class AuxTotalsCheck
    {
        public string Description { get; set; }

        public decimal Sum { get; set; }

        public int TypeFlag { get; set; }
    }

    public  class CashInAll
    {
        public decimal BYN { get; set; }
    }

    public  class CumulativeTotals
    {
        public decimal BYN { get; set; }
    }

    /// <summary>
    /// One block of report counters per currency, as listed in Report.CurrCounters.
    /// </summary>
    public class CurrCounter
    {
        public decimal AdvanceSum { get; set; }
        public List<AuxTotal> AuxTotals { get; set; }
        public List<AuxTotalsCheck> AuxTotalsCheck { get; set; }
        /// <summary>
        /// Refund and rollback aux totals stay untyped objects, so their elements come back from
        /// Json.NET as raw JSON tokens rather than AuxTotal.
        /// </summary>
        public List<object> AuxTotalsRefund { get; set; }
        public List<object> AuxTotalsRollback { get; set; }
        public int CancelCount { get; set; }
        public decimal CancelSum { get; set; }
        public int CorrectionCount { get; set; }
        public decimal CorrectionSum { get; set; }
        public string CurrencyName { get; set; }
        public DepartamentsRefunds DepartamentsRefunds { get; set; }
        public DepartamentsTotals DepartamentsTotals { get; set; }
        /// <summary>
        /// Deposit and withdraw counts are decimal here, unlike the other counts, so JSON numbers
        /// with a fraction still parse.
        /// </summary>
        public decimal DepositCount { get; set; }
        public decimal DepositSum { get; set; }
        public decimal DiscountSum { get; set; }
        public int Index { get; set; }
        public int IssuingCashCount { get; set; }
        public decimal IssuingCashSum { get; set; }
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
        public RExpanded RExpanded { get; set; }
        public int RollbackCount { get; set; }
        public decimal RollbackSum { get; set; }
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

    /// <summary>
    /// Empty shapes accept an object from the service while discarding its members, unless Json.NET
    /// is given extra data settings.
    /// </summary>
    public  class DepartamentsRefunds
    {
    }

    public class DepartamentsTotals
    {
    }

    public  class ExpandedReportList
    {
        public int EType { get; set; }
        public decimal RefundSum { get; set; }
        public decimal RollbackSum { get; set; }
        public decimal SalesSum { get; set; }
        public string Text { get; set; }
    }

    public class RExpanded
    {

        public List<ExpandedReportList> ExpandedReportList { get; set; }
    }

    /// <summary>
    /// X or Z report reply; IsZReport tells which, and CurrCount is expected to match the number of
    /// CurrCounters.
    /// </summary>
    public  class Report :Message
    {
        public CashInAll CashInAll { get; set; }
        public string Cashier { get; set; }
        public CumulativeTotals CumulativeTotals { get; set; }
        public int CurrCount { get; set; }
        public List<CurrCounter> CurrCounters { get; set; }
        public DateTime DocDate { get; set; }
        /// <summary>
        /// Nullable, so a report without a document number stays null instead of zero.
        /// </summary>
        public int? DocNumber { get; set; }
        /// <summary>
        /// Hides Message.Error with new; Json.NET serializes the derived member, and code holding a
        /// Message reference reads the base one, which stays null.
        /// </summary>
        public new string Error { get; set; }
        public int FirstSaleNumber { get; set; }
        public bool IsZReport { get; set; }
        public int LastRollbackDocNumber { get; set; }
        public int LastSaleNumber { get; set; }
        public int RnSkko { get; set; }
        public int SalesCount { get; set; }
        public DateTime? ShiftOpenDate { get; set; }
        public bool ShiftOpened { get; set; }
        /// <summary>
        /// Non-nullable int hides Message.Status, so a missing status reads as zero through a
        /// Report reference.
        /// </summary>
        public int Status { get; set; }
        public string UID { get; set; }
        public int Unp { get; set; }
    }

    public class TaxTotals
    {
    }
}
