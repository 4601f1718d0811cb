/*
 * Holds a described sum tagged with an integer TypeFlag.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class AuxTotal
    {
        public string Description { get; set; }

        public decimal Sum { get; set; }

        public int TypeFlag { get; set; }
    }
}
