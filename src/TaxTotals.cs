namespace Resto.Front.Api.TitanPosPlugin
{
    public class TaxTotals
    {
    }
}
