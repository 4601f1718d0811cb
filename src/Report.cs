/*
 * Models a shift report: cashier, document number and date, shift open state and date, first and
 * last sale numbers, a Z-report flag, totals, and per-currency counters in CurrCounters.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class Report : Message
    {
        public CashInAll CashInAll { get; set; }

        public string Cashier { get; set; }

        public CumulativeTotals CumulativeTotals { get; set; }

        public int CurrCount { get; set; }

        public List<CurrCounter> CurrCounters { get; set; }

        public DateTime DocDate { get; set; }

        public int? DocNumber { get; set; }

        public int FirstSaleNumber { get; set; }

        public bool IsZReport { get; set; }

        public int LastRollbackDocNumber { get; set; }

        public int LastSaleNumber { get; set; }

        public int RnSkko { get; set; }

        public int SalesCount { get; set; }

        public DateTime? ShiftOpenDate { get; set; }

        public bool ShiftOpened { get; set; }

        public string UID { get; set; }

        public int Unp { get; set; }
    }
}
