/*
 * Empty like DepartamentsRefunds; JSON fields inside it are not kept.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class DepartamentsTotals
    {
    }
}
