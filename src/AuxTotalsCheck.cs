/*
 * Same shape as AuxTotal: description, sum and integer TypeFlag.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class AuxTotalsCheck
    {
        public string Description { get; set; }

        public decimal Sum { get; set; }

        public int TypeFlag { get; set; }
    }
}
