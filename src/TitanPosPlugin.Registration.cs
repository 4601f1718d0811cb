/*
 * Plugin constructor that wires the TitanPos cash register into iiko Front when the plugin loads.
 * It first prepares local JSON storages, configuration and the session key. It then registers the
 * cash register factory, the identifier code handler, notification subscriptions and the plugin
 * menu buttons, keeping every returned handle in subscriptions. The menu actions call TitanPosApi
 * directly and show results through the view passed with each click. A licence or registration
 * failure logs a warning, shuts the plugin down and skips the success message. GetTypeName turns
 * API document type ids into Russian labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System.Xml.Linq;
using Resto.Front.Api.TitanPosPlugin.Properties;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Плагин для интеграции с TitanPos.
    /// </summary>
    public partial class TitanPosPlugin
    {
        public TitanPosPlugin()
        {
            // Created before the try block, so the counter storage exists even if a later
            // registration throws.
            OrderCounter = new Storage<OrderCounter>("orders.json");
            // При загрузке плагина PluginLoader выполняет поиск публичного конструктора без параметров, то есть его наличие обязательно. 
            subscriptions = new List<IDisposable>();
            TitanPosConfiguration.LoadConfiguration();

            //Prepare session
            if (string.IsNullOrWhiteSpace(Settings.Default.session))
            {
                // An empty stored session is seeded from init_session_key. Nothing in this
                // constructor calls Save on Settings, so the change is made only in memory here.
                Settings.Default.session = Settings.Default.init_session_key;
            }

            TitanPosCashRegisterFactory factory = new TitanPosCashRegisterFactory();
            try
            {
                // Регистрация фабрики касс на сервере iiko Front.
                subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(factory));
                subscriptions.Add(PluginContext.Operations.RegisterIdentifierCodeHandler(new IdenitifiedCodeHandler()));
                if (Settings.Default.rest)
                {
                    subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(this));
                }
                
                // On every bill cheque print, a left element holding the configured register name
                // is placed before the header.
                subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(_ => new ChequeExtensions
                {
                    BeforeHeader = new XElement("left", Settings.Default.cashregister_name),
                }));
                subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(this));
                // These storages are created only after the factory and handler registrations
                // succeed; the later handlers, including the session-closing one, read them.
                OrderData = new ListStorage<StorageData>("data.json");
                Counter = new Storage<CashRegisterCounter>("counter.json");
                // Guarantees a non-null orders list, then saves so the stored file holds at least
                // an empty list.
                if (OrderCounter.GetData().orders == null)
                {
                    OrderCounter.GetData().orders = new List<TitanPosOrder>();
                }
                OrderCounter.Save();

                // Item1 of the click argument is the view used for dialogs; it is passed along
                // with the current user.
                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Открыть смену", obj => DoOpenSession(PluginContext.Operations.GetCurrentUser(), obj.Item1)));


                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Закрыть смену", obj => DoZReport(PluginContext.Operations.GetCurrentUser(), obj.Item1)));

                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Установить кассиром текущего пользователя", obj => {
                        // Sets the current user's name as cashier; both out results are discarded,
                        // so failures are not shown to the user.
                        TitanPosApi.OpenSession(PluginContext.Operations.GetCurrentUser().Name, out _, out _);
                    }));

                subscriptions.Add(
                    PluginContext.Notifications.UserSessionChanged.Subscribe(this));


                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Информация", obj =>
                    {
                        try
                        {
                            // The counter comes from local storage and the state from TitanPosApi.
                            // The null-conditional reads make a missing value print as empty text
                            // instead of throwing.
                            CashRegisterCounter counter = TitanPosPlugin.Counter.GetData();
                            StateSKO state = TitanPosApi.GetState();

                            obj.Item1.ShowOkPopup("Информация",
                                $"Наличные в кассе: {counter?.cash}\nОбщая сумма прихода: {counter?.income}\n" +
                                $"Приход за текущую смену: {state?.TotalSum}\nПоследний UID: {state?.DocNumber}" +
                                $"\nНеотправленных документов: {state?.FirstDocNumber}\n");

                        }
                        catch (Exception err)
                        {
                            // Any failure is only logged, so the user sees no popup.
                            PluginContext.Log.Error(err.ToString());
                        }
                        }));

                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Печать копии Z отчета", obj =>
                    {
                        // Starts at 0. A cancelled dialog or a result of another type gives null,
                        // and nothing is printed.
                        int? num = (obj.Item1.ShowInputDialog("Введите номер отчета", InputDialogTypes.Number, 0) as NumberInputDialogResult)?.Number;
                        if (num != null)
                        {
                            // An empty errorMessage is taken as success; any text is shown as an
                            // error popup.
                            TitanPosApi.PrintZCopy(num.Value, out string errorMessage);
                            if (!String.IsNullOrEmpty(errorMessage))
                            {
                                obj.Item1.ShowErrorPopup(errorMessage);
                            }
                        }
                    }));

                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Поиск чека", obj =>
                    {
                        try
                        {


                        var result = obj.Item1.ShowExtendedInputDialog(
                            "Введите номер чека",
                            "",
                            new ExtendedInputDialogSettings
                            {
                                NumericInputMode = NumericInputMode.Integer,
                                TabTitleNumericString = "Номер чека"
                            }, 
                            null);
                        // Null when the dialog is cancelled or returns another result type, which
                        // ends the action silently.
                        string itemNumber = (result as StringInputDialogResult)?.Result;
                        if (itemNumber == null)
                            return;
                            
                        // A non-numeric or too-large number finds no document.
                        var response = Int32.TryParse(itemNumber, out var chequeNumber) ? TitanPosApi.GetReceipt(chequeNumber) : null;
                        
                        if (response != null)
                        {
                            string chequeText = GetChequeText(response);
                            // Splits on both CR and LF and drops empty entries, so CRLF line ends
                            // give no blank lines; blank lines in the receipt are dropped too, but
                            // only for the line count and the paged view.
                            String[] strlist = chequeText.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                            if (strlist.Count() > 20)
                            {
                                if (obj.Item1.ShowYesNoPopup("Информация о чеке", strlist.Take(20).Aggregate((a, b) => a + "\n" + b) + "\r\nПоказать далее?", null))
                                {
                                    bool yesNoResult2 = obj.Item1.ShowYesNoPopup("Информация о чеке",
                                                strlist.Skip(20).Aggregate((a, b) => a + "\n" + b), "Распечатать", "Закрыть");
                                    if (yesNoResult2)
                                    {
                                        // Reprints by the parsed number, which is always set here,
                                        // since a failed parse gives a null response.
                                        TitanPosApi.PrintCopy(chequeNumber);
                                    }
                                }
                            }
                            else
                            {
                                bool yesNoResult = obj.Item1.ShowYesNoPopup("Информация о чеке", chequeText, "Распечатать",
                                "Закрыть");
                                if (yesNoResult)
                                {
                                    TitanPosApi.PrintCopy(chequeNumber);
                                }
                            }
                        }
                        else
                        {
                            // Shown both when the number does not parse and when GetReceipt
                            // returns null.
                            obj.Item1.ShowErrorPopup("Документ не найден");
                        }
                        } catch (Exception err)
                        {
                            PluginContext.Log.Error(err.ToString());
                        }
                    }));

                subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe((a) =>
                {
                    // Clears stored order data and the cash counters when the cafe session closes,
                    // so the figures shown by the information button start again from empty.
                    OrderData.RemoveAllData();
                    Counter.RemoveAllData();

                }));
            }
            catch (LicenseRestrictionException e)
            {
                PluginContext.Log.Warn(e.Message);
                // Shutting down and returning skips the success log below; handles already added
                // to subscriptions stay in the list. Exceptions of other types are not caught here
                // and leave the constructor.
                PluginContext.Shutdown();
                return;
            }
            catch (PaymentSystemRegistrationException e)
            {
                PluginContext.Log.WarnFormat("'{0}' wasn't registered. Reason: {1}", factory.CodeName, e.Message);
                PluginContext.Shutdown();
                return;
            }
            // Reached only when every registration in the try block completed.
            PluginContext.Log.InfoFormat("'{0}' was successfully registered on server.", factory.CodeName);
        }

        /// <summary>
        /// Maps a known document type id to its Russian display label. Any other id, including
        /// null, is returned unchanged.
        /// </summary>
        private string GetTypeName(string type_id)
        {
            if (type_id == "sale")
                return "Продажа";
            if (type_id == "money_back")
                return "Возврат";
            if (type_id == "deposit")
                return "Внесение";
            if (type_id == "withdraw")
                return "Изъятие";
            if (type_id == "rollback")
                return "Аннулирование";
            return type_id;
        }
    }
}
