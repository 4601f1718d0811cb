/*
 * Holds a cash amount and an income figure as decimals.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class CashRegisterCounter
    {
        public decimal cash { get; set; }
        public decimal income { get; set; }
    }
}
