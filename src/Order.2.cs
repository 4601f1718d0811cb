using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Order payload sent with an order_id; property names stay lowercase because Json.NET maps
    /// them to JSON keys as written.
    /// </summary>
    public class Order
    {
        public int number { get; set; }
        public Header header { get; set; }
        public List<Item>  items { get; set; }
        public int table { get; set; }
        public int place { get; set; }
    }

    public class OrderRequest
    {
        public string order_id { get; set; }
        public Order order { get; set; }
    }
}
