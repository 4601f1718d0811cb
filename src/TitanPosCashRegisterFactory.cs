/*
 * Supplies the host with the TitanPos cash register type. The constructor builds a default
 * CashRegisterSettings once, and Create wraps a device id and the user's settings in a
 * TitanPosCashRegister. The driver settings are not listed by hand. They are collected by
 * reflection from the public static fields of TitanPosCashRegisterSettings, so a new Default field
 * added there appears in the defaults without a change here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Devices;

namespace Resto.Front.Api.TitanPosPlugin
{
    internal sealed class TitanPosCashRegisterFactory : MarshalByRefObject, ICashRegisterFactory
    {
        #region Private fields
        private const string CashRegisterName = "TitanPos";
        #endregion

        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so the host's proxy to it
        /// does not expire while the plugin is loaded.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        #region ICashRegisterFactory implementation
        public string CodeName { get { return CashRegisterName; } }

        public DeviceSettings DefaultDeviceSettings { get; }

        public string FactoryCode { get { return "1"; } }

        public string Description { get { return CashRegisterName; } }

        public TitanPosCashRegisterFactory()
        {
            // Built once per factory instance; the getter-only property keeps returning this same
            // object.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            // The receipt width defaults to 42 characters, and the user may set an integer from 10
            // to 100.
            const int font0Width = 42;
            const int font0MaxWidth = 100;
            const int font0MinWidth = 10;

            // Each entry pairs a tax code with its rate in percent and the label shown to the
            // user.
            var fiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>
            {
                new FiscalRegisterTaxItem("tax0", true, false, decimal.Zero, "НДС 0%"),
                new FiscalRegisterTaxItem("tax10", true, false, 10m, "НДС 10%"),
                new FiscalRegisterTaxItem("tax20", true, false, 20m, "НДС 20%"),
                new FiscalRegisterTaxItem("tax25", true, false, 25m, "НДС 25%")
            };

            // Settings reads every public static field of TitanPosCashRegisterSettings and casts
            // its value to DeviceSetting, so a public static field of any other type would throw
            // InvalidCastException when the factory is constructed. The empty-named enum value is
            // marked IsDefault, which makes "Без ФФД" the preselected protocol version.
            return new CashRegisterSettings
            {
                FactoryCode = CodeName,
                Autorun = false,
                CustomerDisplaySettings = new InternalCustomerDisplaySettings { IsEnabled = false },
                FriendlyName = CashRegisterName,
                Description = Description ?? CashRegisterName,
                Settings =
                    new List<DeviceSetting>(
                        typeof(TitanPosCashRegisterSettings).GetFields(BindingFlags.Static | BindingFlags.Public).Select(
                            info => (DeviceSetting)info.GetValue(null))),
                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = font0Width,
                    Label = "Символов в строке",
                    MaxValue = font0MaxWidth,
                    MinValue = font0MinWidth,
                    SettingKind = DeviceNumberSettingKind.Integer
                },
                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = "Версия ФФД",
                    Values = new List<DeviceCustomEnumSettingValue>
                    {
                        new DeviceCustomEnumSettingValue {Name = string.Empty, IsDefault = true, Label = "Без ФФД"},
                        new DeviceCustomEnumSettingValue {Name = "1.0", IsDefault = false, Label = "1.0"}
                    }
                },
                FiscalRegisterPaymentTypes =
                    new List<FiscalRegisterPaymentType>
                                {
                                    new FiscalRegisterPaymentType {Id = "cash", Name = "cash"},
                                    new FiscalRegisterPaymentType {Id = "cashless", Name = "cashless"},
                                    new FiscalRegisterPaymentType {Id = "other", Name = "other"}
                                },
                FiscalRegisterTaxItems = fiscalRegisterTaxItems
            };
        }

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null)
            {
                // Settings is required because the register is built from it; deviceId is passed
                // on without a check.
                throw new ArgumentNullException(nameof(settings));
            }

            return new TitanPosCashRegister(deviceId, settings);
        }


        #endregion

    }
}
