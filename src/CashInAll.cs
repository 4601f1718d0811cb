/*
 * Holds one decimal amount under the property name BYN.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class CashInAll
    {
        public decimal BYN { get; set; }
    }
}
