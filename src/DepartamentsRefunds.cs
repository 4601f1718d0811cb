/*
 * Declares no members, so it carries only an object's presence.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class DepartamentsRefunds
    {
    }
}
