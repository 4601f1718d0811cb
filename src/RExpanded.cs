/*
 * Wraps the list of ExpandedReportList rows held in CurrCounter.RExpanded.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class RExpanded
    {
        public List<ExpandedReportList> ExpandedReportList { get; set; }
    }
}
