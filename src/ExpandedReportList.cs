/*
 * One row of an expanded report: an integer EType, a text, and sales, refund and rollback sums.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class ExpandedReportList
    {
        public int EType { get; set; }
        
        public decimal RefundSum { get; set; }
        
        public decimal RollbackSum { get; set; }
        
        public decimal SalesSum { get; set; }
        
        public string Text { get; set; }
    }
}
