using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Device state reply; document and event numbers are decimal, so large values still parse
    /// without overflow.
    /// </summary>
    public class StateSKO :Message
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
        public string RevocationServiceStatus { get; set; }  // статус, получаемый службой проверки статусов регистрации ККМ
        public string EventsSenderStatus { get; set; }  // статус, получаемый службой отправки событий
        public string DocumentsSenderStatus { get; set; }  // статус, получаемый службой отправки документов
        /// <summary>
        /// Kept as a string, so the date is passed on exactly as the service formats it.
        /// </summary>
        public string CertExpDate { get; set; }  // дата окончания действия сертификата ключа подписи устройства КСА
    }

    /// <summary>
    /// Shift state from the service; next_cheque_number is the number the next receipt will get.
    /// </summary>
    public class ShiftState
    {
        public int next_cheque_number { get; set; }
        public int shift_number { get; set; }
        public DateTime shift_open_date { get; set; }
    }
}
