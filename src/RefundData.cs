/*
 * Wraps a single Sale in the money_back property and adds no logic.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class RefundData
    {
        public Sale money_back { get; set; }
    }
}
