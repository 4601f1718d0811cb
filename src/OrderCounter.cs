/*
 * Wraps a list of TitanPosOrder records under the property orders.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class OrderCounter
    {
        public List<TitanPosOrder> orders { get; set; }
    }
}
