using System.Linq;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Фискальный регистратор.
    /// </summary>
    internal sealed partial class TitanPosCashRegister
    {
        /// <summary>
        /// Cash is the type-1 totals plus deposits, minus withdrawals and issued cash. Example:
        /// cash 1000, deposit 200, withdrawal 50 and issued 100 give 1050. A report without
        /// counters gives 0.
        /// </summary>
        public decimal GetCashSum(Report report, decimal prepayment = 0)
        {
            if (report.CurrCounters == null)
            {
                return 0;
            }

            return report.CurrCounters.SelectMany(x => x.AuxTotals).Where(a => a.TypeFlag == 1).Sum(a => a.Sum) + report.CurrCounters.Sum(x => x.DepositSum) - report.CurrCounters.Sum(x => x.WithdrawSum) - report.CurrCounters.Sum(x => x.IssuingCashSum);
        }

        public decimal GetIncomeSum(Report report, decimal prepayment = 0)
        {
            if (report.CurrCounters == null)
            {
                return 0;
            }

            // Income counts the totals of every payment type and does not subtract issued cash.
            // Example: cash 1000, card 500, deposit 200 and withdrawal 50 give 1650.
            return report.CurrCounters.SelectMany(x => x.AuxTotals).Sum(a => a.Sum) + report.CurrCounters.Sum(x => x.DepositSum) - report.CurrCounters.Sum(x => x.WithdrawSum);
        }
    }
}
