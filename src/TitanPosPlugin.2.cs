using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Font;
using Resto.Front.Api.Data.Print.Settings;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Newtonsoft.Json;
using System.Xml.Linq;
using Resto.Front.Api.TitanPosPlugin.Properties;
using Resto.Front.Api.Devices;
using Resto.Front.Api.ExternalCashRegister.V1;
using Timer = System.Timers.Timer;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Device.Enums;
using Resto.Front.Api.Data.Device.Results;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Плагин для интеграции с TitanPos.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class TitanPosPlugin : IFrontPlugin, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IReadOnlyList<IUser>>
    {
        /// <summary>
        /// Список, хранящий ссылки на все события и обработчики событий, которые подписаны плагином на различные события в программе Resto.Front.Desktop.
        /// Класс плагина реализует интерфейс IDisposable, что позволяет при остановке плагина корректно отписаться от всех событий и обработчиков.
        /// </summary>
        private readonly List<IDisposable> subscriptions;
        /// <summary>
        /// Static so TitanPosApi and the cash register code can reach the stores; assigned in the
        /// constructor, so every access before construction throws NullReferenceException.
        /// </summary>
        public static ListStorage<StorageData> OrderData { get; set; }
        public static Storage<CashRegisterCounter> Counter { get; set; }
        public static Storage<OrderCounter> OrderCounter { get; set; }

        /// <summary>
        /// Disposes menu buttons, notification subscriptions and the cash register factory
        /// registration; null entries are skipped.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable subscription in subscriptions)
            {
                if (subscription != null)
                    subscription.Dispose();
            }
        }

        /// <summary>
        /// Keeps one TitanPosOrder per order Id, replacing the whole entry on each change, and
        /// saves orders.json after every event.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> eventArgs)
        {
           
            try
            {
                PluginContext.Log.Info("Order changed");
                if (eventArgs.Entity == null)
                    return;
                // Stored data can load with no list, so it is created before any lookup.
                if (OrderCounter.GetData().orders == null)
                {
                    OrderCounter.GetData().orders = new List<TitanPosOrder>();
                }
                if(OrderCounter.GetData().orders.Exists(x => x.Id == eventArgs.Entity.Id))
                {
                    PluginContext.Log.Info("Order exists");
                    OrderCounter.GetData().orders[OrderCounter.GetData().orders.FindIndex(x => x.Id == eventArgs.Entity.Id)] = new TitanPosOrder()
                    {
                        Id = eventArgs.Entity.Id,
                        ResultSum = eventArgs.Entity.ResultSum,
                        Status = eventArgs.Entity.Status,
                        StornedOrderId = eventArgs.Entity.StornedOrderId,
                        DiscountSum = eventArgs.Entity.FullSum - eventArgs.Entity.ResultSum
                    };
                }
                else
                {
                    PluginContext.Log.Info("Add new order");
                    OrderCounter.GetData().orders.Add(new TitanPosOrder()
                    {
                        Id = eventArgs.Entity.Id,
                        ResultSum = eventArgs.Entity.ResultSum,
                        Status = eventArgs.Entity.Status,
                        StornedOrderId = eventArgs.Entity.StornedOrderId,
                        DiscountSum = eventArgs.Entity.FullSum - eventArgs.Entity.ResultSum
                    });
               
                }
                PluginContext.Log.Info("Current data in order storage: " + OrderCounter.GetData().orders.Count);
                OrderCounter.Save();
                
            }
            catch (Exception err)
            {
                // Errors are only logged so that a storage failure does not break the order
                // notification stream.
                PluginContext.Log.Error(err.ToString());
            }
        }


        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Returns null, so no cash register result is reported even when CloseSession fails.
        /// </summary>
        public CashRegisterResult DoZReport(IUser user, IViewManager viewManager)
        {
            string errorMessage;
            TitanPosApi.CloseSession(user.Name, out errorMessage);

            Settings.Default.userId = user.Id;
            Settings.Default.Save();
            return null;
        }

        public void DoOpenSession(IUser user, IViewManager viewManager)
        {
            Settings.Default.userId = user.Id;
            Settings.Default.Save();

            string error, errorMessage;
            TitanPosApi.OpenSession(user.Name, out error, out errorMessage);
            TitanPosApi.OpenShift(out error, out errorMessage);
            // Only error code "11" from OpenShift causes a session close and a second attempt to
            // open the shift.
            if (!String.IsNullOrEmpty(errorMessage) && errorMessage == "11")
            {
                TitanPosApi.CloseSession(user.Name, out error);
                TitanPosApi.OpenShift(out error, out errorMessage);
            }
        }


        public TitanPosPlugin()
        {
            // Created before the try block because OnNext uses it, and the subscriptions below can
            // deliver order events.
            OrderCounter = new Storage<OrderCounter>("orders.json");
            // При загрузке плагина PluginLoader выполняет поиск публичного конструктора без параметров, то есть его наличие обязательно. 
            subscriptions = new List<IDisposable>();
            TitanPosConfiguration.LoadConfiguration();

            //Prepare session
            if (string.IsNullOrWhiteSpace(Settings.Default.session))
            {
                // The first run falls back to the configured initial session key.
                Settings.Default.session = Settings.Default.init_session_key;
            }

            TitanPosCashRegisterFactory factory = new TitanPosCashRegisterFactory();
            try
            {
                // Регистрация фабрики касс на сервере iiko Front.
                subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(factory));
                // When rest is true, this object is subscribed to OrderChanged twice (here and
                // below), so each order change is handled twice.
                if (Settings.Default.rest)
                {
                    subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(this));
                }
                
                // Puts the configured register name at the top of every printed bill.
                subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(_ => new ChequeExtensions
                {
                    BeforeHeader = new XElement("left", Settings.Default.cashregister_name),
                }));
                subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(this));
                // These stores must exist before the buttons and the CafeSessionClosing handler
                // use them.
                OrderData = new ListStorage<StorageData>("data.json");
                Counter = new Storage<CashRegisterCounter>("counter.json");
                if (OrderCounter.GetData().orders == null)
                {
                    OrderCounter.GetData().orders = new List<TitanPosOrder>();
                }
                OrderCounter.Save();

                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Открыть смену", obj => DoOpenSession(PluginContext.Operations.GetCurrentUser(), obj.Item1)));


                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Закрыть смену", obj => DoZReport(PluginContext.Operations.GetCurrentUser(), obj.Item1)));

                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Установить кассиром текущего пользователя", obj => {
                        string error, errorMessage;
                        TitanPosApi.OpenSession(PluginContext.Operations.GetCurrentUser().Name, out error, out errorMessage);

                    }));

                subscriptions.Add(
                    PluginContext.Notifications.UserSessionChanged.Subscribe(this));


                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Информация", obj =>
                    {
                        try
                        {
                            // counter and state use ?. so a missing value shows as empty text
                            // instead of failing.
                            CashRegisterCounter counter = TitanPosPlugin.Counter.GetData();
                            StateSKO state = TitanPosApi.GetState();

                            obj.Item1.ShowOkPopup("Информация",
                                $"Наличные в кассе: {counter?.cash}\nОбщая сумма прихода: {counter?.income}\n" +
                                $"Приход за текущую смену: {state?.TotalSum}\nПоследний UID: {state?.DocNumber}" +
                                $"\nНеотправленных документов: {state?.FirstDocNumber}\n");

                        }
                        catch (Exception err)
                        {
                            PluginContext.Log.Error(err.ToString());
                        }
                        }));

                subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("TitanPos: Печать копии Z отчета", obj =>
                    {
                        // The result is null when the dialog is cancelled or returns another
                        // result type, and then nothing is printed.
                        int? num = (obj.Item1.ShowInputDialog("Введите номер отчета", InputDialogTypes.NumberInput, 0) as NumberInputDialogResult)?.Number;
                        if (num != null)
                        {
                            string errorMessage;
                            TitanPosApi.PrintZCopy(num.Value, out errorMessage);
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
                        string itemNumber = (result as StringInputDialogResult)?.Result;
                        if (itemNumber == null)
                            return;
                            
                        // Int32.Parse throws on non-numeric or too-large input; the catch below
                        // only logs it.
                        var response = TitanPosApi.GetReceipt(Int32.Parse(itemNumber));
                        
                        if (response != null)
                        {
                            string costumText = GetChequeText(response);
                            String[] strlist = costumText.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                            // Long receipts are shown in two popups: the first 20 lines, then the
                            // rest with the print option.
                            if (strlist.Count() > 20)
                            {
                                if (obj.Item1.ShowYesNoPopup("Информация о чеке", strlist.Take(20).Aggregate((a, b) => a + "\n" + b) + "\r\nПоказать далее?", null))
                                {
                                    bool yesNoResult2 = obj.Item1.ShowYesNoPopup("Информация о чеке",
                                                strlist.Skip(20).Aggregate((a, b) => a + "\n" + b), "Распечатать", "Закрыть");
                                    if (yesNoResult2)
                                    {
                                        TitanPosApi.PrintCopy(Int32.Parse(itemNumber));
                                    }
                                }
                            }
                            else
                            {
                                bool yesNoResult = obj.Item1.ShowYesNoPopup("Информация о чеке", costumText, "Распечатать",
                                "Закрыть");
                                if (yesNoResult)
                                {
                                    TitanPosApi.PrintCopy(Int32.Parse(itemNumber));
                                }
                            }
                        }
                        else
                        {
                            obj.Item1.ShowErrorPopup("Документ не найден");
                        }
                        } catch (Exception err)
                        {
                            PluginContext.Log.Error(err.ToString());
                        }
                    }));

                subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe((a) =>
                {
                    // Order data and counters are cleared when the cafe session closes, so cash
                    // and income are per session.
                    OrderData.RemoveAllata();
                    Counter.RemoveAllData();

                }));
            }
            catch (LicenseRestrictionException e)
            {
                PluginContext.Log.Warn(e.Message);
                PluginContext.Shutdown(null);
                return;
            }
            catch (PaymentSystemRegistrationException e)
            {
                PluginContext.Log.WarnFormat("'{0}' wasn't registered. Reason: {1}", factory.CodeName, e.Message);
                PluginContext.Shutdown(null);
                return;
            }
            PluginContext.Log.InfoFormat("'{0}' was successfully registered on server.", factory.CodeName);
        }

        /// <summary>
        /// Builds the receipt text shown in the search popup. On an exception the partial text
        /// built so far is returned.
        /// </summary>
        private string GetChequeText(Sale response)
        {
            string result = "";
            try { 
            result +=
                FormatLine("Тип чека", response.Refund ? "ВОЗВРАТ" : "ПРОДАЖА") +
                FormatLine("Номер чека", response.Number);
            
            if (response.Lines != null)
            {
                result += "\nСостав чека:\n";
                if (response.Lines != null)
                {
                    foreach (var item in response.Lines.Select(a => a))
                    {

                        result += GetItemText(item);
                    }
                }
            }

            // A zero or negative total is left out.
            if (response.TotalSum > 0)
            {
                result += FormatLine("Сумма операции", response.TotalSum.ToString());
            }

            if (response.Payments != null)
            {
                result += "\nОплаты:\n";
                foreach (var payment in response.Payments)
                {
                    // The payment Description is used when present; otherwise a name from
                    // TypeFlag.
                    result += FormatLine(payment.Description ?? GetPaymentName(payment.TypeFlag), payment.Sum.ToString("0.00"));
                }
            }
            return result;
            } catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return result;
            }
        }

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
        
        private string GetItemText(Item item)
        {
            // Goods is dereferenced for Name before the null-conditional on Barcode, so a null
            // Goods throws here.
            string line1 = item.Goods.Name + " " + item.Goods?.Barcode;
            string line2 = item.Quantity.ToString() + " * " + item.Price.ToString() + " = ";
            
            line2 += item.TotalSum.ToString();
            if (item.DiscountSum != 0)
            {
                return FormatLine(line1, line2) + FormatLine("", "Скидка: " + item.DiscountSum.ToString());
            } 
            return FormatLine(line1, line2);
        }


        /// <summary>
        /// Type 1 is cash, 2 is bank card, and every other value is shown as other methods.
        /// </summary>
        private string GetPaymentName(int payment_type)
        {
            if (payment_type == 1)
                return "Наличные";
            if (payment_type == 2)
                return "Банковская карта";
            return "Др. способами"; 
        }

        /// <summary>
        /// Right-aligns line2 within 60 characters, e.g. a 10-char label and a 6-char sum give the
        /// label padded to 54, then the sum. At 60 or more combined characters the two parts are
        /// joined by one space.
        /// </summary>
        private string FormatLine(string line1, string line2)
        {
            if (line2 == null)
            {
                line2 = "";
            }
            int maxlength = 60;
            if (line1.Length + line2.Length < maxlength)
            {
                return line1.PadRight(maxlength - line2.Length) + line2 + "\n";
            }
            return line1 + " " + line2 + "\n";
        }

        /// <summary>
        /// Adds the deltas to the stored totals and persists at once; a negative cash value lowers
        /// the cash on hand.
        /// </summary>
        public static void ChangeCounter(decimal cash, decimal income)
        {
            PluginContext.Log.Info("Change Cash: " + cash.ToString() + ", income: " + income.ToString());
            Counter.GetData().cash += cash;
            Counter.GetData().income += income;
            Counter.Save();
        }

        public static decimal GetCash()
        {
            decimal cash = Counter.GetData().cash;
            PluginContext.Log.Info("Cash: " + cash.ToString());
            return cash;
        }

        public static decimal GetIncome()
        {
            decimal income = Counter.GetData().income;
            PluginContext.Log.Info("Income: " + income.ToString());
            return income;
        }

        /// <summary>
        /// Opens a register session for the first user with an open session and the configured
        /// cashier role, then stops.
        /// </summary>
        public void OnNext(IReadOnlyList<IUser> ctx)
        {
            foreach (var user in ctx)
            {

                PluginContext.Log.Info($"User {user.Name} session is {user.IsSessionOpen}");
                if (user.IsSessionOpen)
                {
                    var roles = user.GetUserRoles();
                    if (roles.Any(x => x.Name == Settings.Default.cashier_role))
                    {
                        string error, errorMessage;
                        TitanPosApi.OpenSession(user.Name, out error, out errorMessage);
                        return;
                    }

                }
            }
        }


    }

    

    public class CashRegisterCounter
    {
        public decimal cash { get; set; }
        public decimal income { get; set; }
    }

    public class OrderCounter
    {
        public List<TitanPosOrder> orders { get; set; }
    }

    public class TitanPosOrder
    {
        public Guid Id { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public Guid? StornedOrderId { get; set; }
        public decimal DiscountSum { get; set; }
    }
}
