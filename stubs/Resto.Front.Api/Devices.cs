// Stand-in for the front program's plug-in API (Resto.Front.Api.Devices, .Data.Device.*): only the
// members the plug-in uses. The host program (stubs/Host) creates the register from the
// registered factory and sends it these tasks.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Devices
{
    public interface IDevice
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings settings);
        void RemoveDevice();
    }

    public interface ICashRegister : IDevice
    {
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser user, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser user, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession session, ZReportTask task, IUser user, IViewManager viewManager);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService os);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser user, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData(GetCashRegisterStatusTask task);
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser user, IViewManager viewManager);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task);
        void OpenDrawer(IUser user, IViewManager viewManager);
        bool IsDrawerOpened();
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }

    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }
}

namespace Resto.Front.Api.Data.Device
{
    public enum State
    {
        Deactivated,
        Activated
    }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber = null,
            string documentNumber = null, int? billNumber = null, string fiscalSign = null, string position = null)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            Session = session;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            BillNumber = billNumber;
            FiscalSign = fiscalSign;
            Position = position;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? Session { get; }
        public string SerialNumber { get; }
        public string DocumentNumber { get; }
        public int? BillNumber { get; }
        public string FiscalSign { get; }
        public string Position { get; }
    }

    public class CashRegisterStatus
    {
        public int SessionStatus { get; set; }
    }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintImage { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
    }

    public class SupportedCommand
    {
        public string Name { get; set; }
    }

    public class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> supportedCommands, bool canPrintText)
        {
            SupportedCommands = supportedCommands;
            CanPrintText = canPrintText;
        }

        public List<SupportedCommand> SupportedCommands { get; }
        public bool CanPrintText { get; }
    }

    public class DirectIoResult
    {
    }

    public class CheckFfd12MarkingResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public string FactoryCode { get; set; }
        public bool Autorun { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public List<DeviceSetting> Settings { get; set; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public InternalCustomerDisplaySettings CustomerDisplaySettings { get; set; }
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
    }

    public class InternalCustomerDisplaySettings
    {
        public bool IsEnabled { get; set; }
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Integer,
        Decimal
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class DeviceCustomEnumSetting : DeviceSetting
    {
        public List<DeviceCustomEnumSettingValue> Values { get; set; }
    }

    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string id, bool isEnabled, bool isDefault, decimal rate, string name)
        {
            Id = id;
            IsEnabled = isEnabled;
            IsDefault = isDefault;
            Rate = rate;
            Name = name;
        }

        public string Id { get; }
        public bool IsEnabled { get; }
        public bool IsDefault { get; }
        public decimal Rate { get; }
        public string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    /// <summary>A printable document: XML of f0/f1/f2, barcode, qrcode, pagecut and pulse elements.</summary>
    public class Document
    {
        public XElement Markup { get; set; }
    }

    public class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
        public string PaymentRegisterId { get; set; }
    }

    public class ChequeSale
    {
        public string Code { get; set; }
        public string GtinCode { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal? Sum { get; set; }
        public string TaxId { get; set; }
        public string CommodityMark { get; set; }
        public string GuestName { get; set; }
    }

    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public string TableNumber { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public decimal PrepaymentSum { get; set; }
        public decimal ResultSum { get; set; }
        public string OfdEmail { get; set; }
        public bool IsOfdElectronicChequeOnly { get; set; }
        public Document TextBeforeCheque { get; set; }
        public Document TextAfterCheque { get; set; }
    }

    public class OpenSessionTask { }
    public class XReportTask { }
    public class ZReportTask { }
    public class GetCashRegisterStatusTask { }
    public class BillTask { }
    public class DirectIoTask { }
    public class CheckFfd12MarkingTask { }

    public class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public class CustomerDisplayTextTask
    {
        public string Text { get; set; }
    }

    public class PrintTextTask
    {
        public Document Document { get; set; }
    }
}
