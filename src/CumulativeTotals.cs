/*
 * Like CashInAll, carries a single decimal amount named BYN.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class CumulativeTotals
    {
        public decimal BYN { get; set; }
    }
}
