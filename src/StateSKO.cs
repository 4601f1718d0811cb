/*
 * Extends Message with register state: shift open flag, document and event counts, serial,
 * register id, model, cashier, total sum, current and first document numbers, sender and
 * revocation service statuses, and certificate expiry kept as a string.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class StateSKO : Message
    {
        public bool ShiftOpened { get; set; }

        public decimal DocsCount { get; set; }


        public decimal EventsCount { get; set; }

        public string Serial { get; set; }

        public string RegisterId { get; set; }

        public string Model { get; set; }

        public string Cashier { get; set; }

        public decimal TotalSum { get; set; }

        public decimal DocNumber { get; set; }

        public decimal FirstDocNumber { get; set; }

        public string RevocationServiceStatus { get; set; }

        public string EventsSenderStatus { get; set; }

        public string DocumentsSenderStatus { get; set; }
        public string CertExpDate { get; set; }
    }
}
