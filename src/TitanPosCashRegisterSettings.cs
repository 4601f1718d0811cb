/*
 * Wraps one device's CashRegisterSettings and exposes typed accessors for the driver settings,
 * each read from the Settings list by name. Every accessor has a matching public static Default
 * field whose Name is the accessor's nameof. That way the defaults the factory gathers by
 * reflection and the values looked up here share one key. Renaming an accessor changes that key,
 * so entries stored under the old name would no longer be found.
 */
using System.Linq;

using Resto.Front.Api.Data.Device.Settings;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class TitanPosCashRegisterSettings
    {
        /// <summary>
        /// Each property reads the Settings list when it is called, not at construction.
        /// </summary>
        public TitanPosCashRegisterSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }

        #region Private fields
        private readonly CashRegisterSettings deviceSettings;
        #endregion

        #region Private methods

        /// <summary>
        /// Returns the first setting whose Name equals name, cast to T. A missing name yields null
        /// rather than an exception. A setting stored under that name with a different type throws
        /// InvalidCastException; for example, reading SetOrdersSetting as DeviceStringSetting would
        /// fail.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T)deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }
        #endregion

        #region Driver settings

        public DeviceStringSetting IpAddressSetting => GetSetting<DeviceStringSetting>(nameof(IpAddressSetting));

        /// <summary>
        /// Default for the TitanPos server endpoint; the accessor above finds the user's value
        /// because both use the name IpAddressSetting.
        /// </summary>
        public static readonly DeviceStringSetting DefaultIpAddressSetting = new DeviceStringSetting
        {
            Name = nameof(IpAddressSetting),
            Label = "TitanPos IP",
            Value = "http://127.0.0.1:1828/tsrv",
            MaxLength = 200
        };

        public DeviceStringSetting TokenSetting => GetSetting<DeviceStringSetting>(nameof(TokenSetting));

        /// <summary>
        /// The label names a serial number, but the key is TokenSetting, and only the key is used
        /// for lookups.
        /// </summary>
        public static readonly DeviceStringSetting DefaultTokenSetting = new DeviceStringSetting
        {
            Name = nameof(TokenSetting),
            Label = "Серийный номер СКО",
            Value = "YOUR_SERIAL_NUMBER",
            MaxLength = 200
        };

        public DeviceStringSetting PinSetting => GetSetting<DeviceStringSetting>(nameof(PinSetting));

        public static readonly DeviceStringSetting DefaultPinSetting = new DeviceStringSetting
        {
            Name = nameof(PinSetting),
            Label = "Пин-код",
            Value = "YOUR_PIN",
            MaxLength = 200
        };

        public DeviceStringSetting PrinterVendorSetting => GetSetting<DeviceStringSetting>(nameof(PrinterVendorSetting));

        public static readonly DeviceStringSetting DefaultPrinterVendorSetting = new DeviceStringSetting
        {
            Name = nameof(PrinterVendorSetting),
            Label = "vendorId принтера",
            Value = "",
            MaxLength = 200
        };

        public DeviceStringSetting PrinterProductSetting => GetSetting<DeviceStringSetting>(nameof(PrinterProductSetting));

        public static readonly DeviceStringSetting DefaultPrinterProductSetting = new DeviceStringSetting
        {
            Name = nameof(PrinterProductSetting),
            Label = "productId принтера",
            Value = "",
            MaxLength = 200
        };

        public DeviceStringSetting SpoolNameSetting => GetSetting<DeviceStringSetting>(nameof(SpoolNameSetting));

        public static readonly DeviceStringSetting DefaultSpoolNameSetting = new DeviceStringSetting
        {
            Name = nameof(SpoolNameSetting),
            Label = "Очередь печати для принтера",
            Value = "",
            MaxLength = 200
        };

        public DeviceStringSetting TradeNameSetting => GetSetting<DeviceStringSetting>(nameof(TradeNameSetting));

        public static readonly DeviceStringSetting DefaultTradeNameSetting = new DeviceStringSetting
        {
            Name = nameof(TradeNameSetting),
            Label = "Наименование торговой точки",
            Value = "",
            MaxLength = 200
        };

        public DeviceStringSetting PrepaymentNameSetting => GetSetting<DeviceStringSetting>(nameof(PrepaymentNameSetting));

        public static readonly DeviceStringSetting DefaultPrepaymentNameSetting = new DeviceStringSetting
        {
            Name = nameof(PrepaymentNameSetting),
            Label = "Наименование предоплаты в чеке",
            Value = "Предоплата",
            MaxLength = 200
        };

        /// <summary>
        /// Numeric values such as the feed line count and the receipt width are kept as
        /// DeviceStringSetting, so their readers receive text like "3" and must parse it.
        /// </summary>
        public DeviceStringSetting PrinterFeedSetting => GetSetting<DeviceStringSetting>(nameof(PrinterFeedSetting));

        public static readonly DeviceStringSetting DefaultPrinterFeedSetting = new DeviceStringSetting
        {
            Name = nameof(PrinterFeedSetting),
            Label = "Количество строк в конце чека",
            Value = "3",
            MaxLength = 200
        };

        /// <summary>
        /// This width defaults to 24 and is separate from the factory's Font0Width, which defaults
        /// to 42.
        /// </summary>
        public DeviceStringSetting LineWidthSetting => GetSetting<DeviceStringSetting>(nameof(LineWidthSetting));

        public static readonly DeviceStringSetting DefaultLineWidthSetting = new DeviceStringSetting
        {
            Name = nameof(LineWidthSetting),
            Label = "Ширина чека в символах",
            Value = "24",
            MaxLength = 200
        };

        public DeviceStringSetting PrinterEncodingSetting => GetSetting<DeviceStringSetting>(nameof(PrinterEncodingSetting));

        public static readonly DeviceStringSetting DefaultPrinterEncodingSetting = new DeviceStringSetting
        {
            Name = nameof(PrinterEncodingSetting),
            Label = "printer.cp866",
            Value = "7",
            MaxLength = 200
        };

        /// <summary>
        /// The only boolean setting here, read with GetSetting&lt;DeviceBooleanSetting&gt;; it
        /// defaults to true.
        /// </summary>
        public DeviceBooleanSetting SetOrdersSetting => GetSetting<DeviceBooleanSetting>(nameof(SetOrdersSetting));

        public static readonly DeviceBooleanSetting DefaultSetOrdersSetting = new DeviceBooleanSetting
        {
            Name = nameof(SetOrdersSetting),
            Label = "Печатать информацию о заказах в Z отчетах",
            Value = true
        };

        #endregion
    }
}
