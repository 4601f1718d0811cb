/*
 * Registers a fiscal cash register factory with the front and adds plugin-menu buttons for
 * TitanPos shift, cashier, information, Z-report copy and receipt search actions. It also
 * subscribes to order, user-session, bill-printing and cafe-session-closing notifications. Every
 * registration result goes into one subscription list that Dispose releases. Three static storages
 * are shared: order snapshots rewritten on each order change, a cash and income counter changed
 * through ChangeCounter, and a StorageData list. The last two are cleared when the cafe session
 * closes. The constructor must run before any static member, since those members read the storages
 * it creates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.TitanPosPlugin.Properties;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Resto.Front.Api.TitanPosPlugin
{
    public enum MarkType
    {
        None,
        UKZ,
        SI
    }

    /// <summary>
    /// String codes compared with TitanPosApi results; DoOpenSession checks ShiftClosed to decide
    /// whether to close and reopen the shift.
    /// </summary>
    public static class ResponseCodes
    {
        public const string InitSuccess = "1";

        public const string SessionAlreadyOpen = "4";

        public const string ShiftClosed = "11";

        public const string ShiftClosedError = "AVQFR_SHIFT_IS_CLOSED";
    }

    /// <summary>
    /// Implements both observer interfaces so the same instance receives order changes and
    /// user-session lists through the two OnNext overloads.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public partial class TitanPosPlugin : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IReadOnlyList<IUser>>
    {
        /// <summary>
        /// Every disposable returned by registrations, notification subscriptions and menu buttons
        /// is collected here so Dispose can release them together.
        /// </summary>
        private readonly List<IDisposable> subscriptions;

        /// <summary>
        /// Cleared together with Counter in the cafe-session-closing handler.
        /// </summary>
        public static ListStorage<StorageData> OrderData { get; set; }

        /// <summary>
        /// Holds the running cash in the drawer and the total income, adjusted through
        /// ChangeCounter and read by GetCash, GetIncome and the information button.
        /// </summary>
        public static Storage<CashRegisterCounter> Counter { get; set; }

        /// <summary>
        /// Snapshots of orders keyed by Id; it is created before the try block because the Update
        /// call inside the try and OnNext both rely on it.
        /// </summary>
        public static Storage<OrderCounter> OrderCounter { get; set; }

        /// <summary>
        /// Builds a plain-text view of the receipt row by row through FormatLine; if anything
        /// throws, the text built up to that point is returned and the error logged.
        /// </summary>
        private string GetChequeText(Sale response)
        {
            string chequeText = "";

            try
            {
                // The refund flag alone decides between the refund and sale labels.
                chequeText += FormatLine("Тип чека", response.Refund ? "ВОЗВРАТ" : "ПРОДАЖА");

                chequeText += FormatLine("Номер чека", response.Number);

                if (response.Lines != null)
                {
                    chequeText += "\nСостав чека:\n";
                    foreach (var item in response.Lines)
                    {
                        chequeText += GetItemText(item);
                    }
                }

                // A zero or negative total is left out of the text.
                if (response.TotalSum > 0)
                    chequeText += FormatLine("Сумма операции", response.TotalSum.ToString());

                if (response.Payments != null)
                {
                    chequeText += "\nОплаты:\n";
                    foreach (var payment in response.Payments)
                    {
                        // The payment's own description wins; only when it is null is a name
                        // chosen from the type flag, and the amount is always shown with two
                        // decimals.
                        chequeText += FormatLine(payment.Description ?? GetPaymentName(payment.TypeFlag), payment.Sum.ToString("0.00"));
                    }
                }

                return chequeText;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return chequeText;
            }
        }

        /// <summary>
        /// Produces a row with name plus barcode against quantity times price and total, for
        /// example 2 * 150 = 300, followed by a discount row with an empty left side when the
        /// discount is not zero.
        /// </summary>
        private string GetItemText(Item item)
        {
            string nameLine = item.Goods?.Name + " " + item.Goods?.Barcode;
            string priceLine = item.Quantity.ToString() + " * " + item.Price.ToString() + " = ";
            priceLine += item.TotalSum.ToString();

            if (item.DiscountSum != 0)
            {
                return FormatLine(nameLine, priceLine) + FormatLine("", "Скидка: " + item.DiscountSum.ToString());
            }

            return FormatLine(nameLine, priceLine);
        }

        /// <summary>
        /// Type flag 1 maps to cash, 2 to bank card, and anything else to other methods.
        /// </summary>
        private string GetPaymentName(int payment_type)
        {
            return payment_type switch
            {
                1 => "Наличные",
                2 => "Банковская карта",
                _ => "Др. способами",
            };
        }

        /// <summary>
        /// Lays out a 60-character row with the label on the left and the value at the right edge.
        /// For example, an 8-character label and a 7-character value total 15, so the label is
        /// padded to 53 and the row is exactly 60 characters. When both together reach 60 or more
        /// they are joined with one space and run past the width.
        /// </summary>
        string FormatLine(string line1, string line2)
        {
            // A null value is treated as empty so the length arithmetic works.
            if (line2 == null)
                line2 = "";

            int charsInLine = 60;
            if (line1.Length + line2.Length < charsInLine)
            {
                return line1.PadRight(charsInLine - line2.Length) + line2 + "\n";
            }
            return line1 + " " + line2 + "\n";
        }

        /// <summary>
        /// Adds signed deltas to both counters inside one Update, so a negative cash value lowers
        /// the drawer amount; it relies on Counter having been created by the constructor.
        /// </summary>
        public static void ChangeCounter(decimal cash, decimal income)
        {
            PluginContext.Log.Info("Change Cash: " + cash + ", income: " + income);
            Counter.Update(c =>
            {
                c.cash += cash;
                c.income += income;
            });
        }

        public static decimal GetCash()
        {
            // Reads the stored cash amount and logs it before returning.
            var data = Counter.GetData().cash;
            PluginContext.Log.Info("Cash: " + data);
            return data;
        }

        public static decimal GetIncome()
        {
            var data = Counter.GetData().income;
            PluginContext.Log.Info("Income: " + data);
            return data;
        }

        /// <summary>
        /// Closing session (z-report)
        /// </summary>
        /// <returns></returns>
        public CashRegisterResult DoZReport(IUser user, IViewManager viewManager)
        {
            // The close call passes the user's name as cashier; afterwards the user Id is stored
            // and settings saved, and a failed close is shown to the user.
            TitanPosApi.CloseSession(user.Name, out var error);
            Settings.Default.userId = user.Id;
            Settings.Default.Save();
            if (!string.IsNullOrEmpty(error))
                viewManager.ShowErrorPopup(error);
            return null;
        }

        /// <summary>
        /// Openning session
        /// </summary>
        /// <param name="user"></param>
        /// <param name="viewManager"></param>
        public void DoOpenSession(IUser user, IViewManager viewManager)
        {
            // The user Id is saved before any register call, so it is stored even when opening
            // fails.
            Settings.Default.userId = user.Id;
            Settings.Default.Save();
            TitanPosApi.OpenSession(user.Name, out var error, out var err_code);
            if (!string.IsNullOrEmpty(error))
            {
                viewManager.ShowErrorPopup(error);
                return;
            }
            TitanPosApi.OpenShift(out error, out err_code);

            // When opening the shift reports code 11 (ResponseCodes.ShiftClosed), the same
            // CloseSession call that DoZReport makes is issued and OpenShift is tried once more;
            // the retry's result is not checked for code 11 again.
            if (!string.IsNullOrEmpty(err_code) && err_code == ResponseCodes.ShiftClosed)
            {
                TitanPosApi.CloseSession(user.Name, out error);
                TitanPosApi.OpenShift(out error, out err_code);
            }

            // An error left by the last OpenShift call is shown to the user.
            if (!string.IsNullOrEmpty(error))
                viewManager.ShowErrorPopup(error);
        }

        public void OnNext(EntityChangedEventArgs<IOrder> eventArgs)
        {
            try
            {
                PluginContext.Log.Info($"Order changed");
                // Notifications without an order entity are skipped before any storage access.
                if (eventArgs.Entity == null)
                {
                    return;
                }
                OrderCounter.Update(data =>
                {
                    if (data.orders == null)
                    {
                        data.orders = new List<TitanPosOrder>();
                    }
                    // Snapshot of the order; DiscountSum is FullSum minus ResultSum, so a full sum
                    // of 1000 and a result sum of 850 give 150.
                    TitanPosOrder order = new TitanPosOrder
                    {
                        Id = eventArgs.Entity.Id,
                        ResultSum = eventArgs.Entity.ResultSum,
                        Status = eventArgs.Entity.Status,
                        StornedOrderId = eventArgs.Entity.StornedOrderId,
                        DiscountSum = eventArgs.Entity.FullSum - eventArgs.Entity.ResultSum
                    };

                    // An entry with the same Id is overwritten, otherwise the snapshot is
                    // appended, so repeated changes of one order update its entry in place.
                    var index = data.orders.FindIndex(x => x.Id == eventArgs.Entity.Id);

                    if (index >= 0)
                    {
                        PluginContext.Log.Info($"Order exists");
                        data.orders[index] = order;
                    }
                    else
                    {
                        PluginContext.Log.Info($"Add new order");
                        data.orders.Add(order);
                    }
                });
                // Exceptions from storage access are logged here rather than thrown to the
                // notification source.
                PluginContext.Log.Info($"Current data in order storage: {OrderCounter.GetData().orders.Count}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        public void OnError(Exception error)
        { }

        public void OnCompleted()
        { }

        /// <summary>
        /// Releases every collected subscription, skipping null entries.
        /// </summary>
        public void Dispose()
        {
            foreach (var subscription in subscriptions)
            {
                subscription?.Dispose();
            }
        }

        public void OnNext(IReadOnlyList<IUser> users)
        {
            try
            {
                // Only the first user with an open session and a role whose name matches the
                // cashier_role setting gets a TitanPos session; the loop stops there.
                foreach (var user in users)
                {
                    PluginContext.Log.Info($"User {user.Name} session is {user.IsSessionOpen}");
                    if (user.IsSessionOpen)
                    {
                        if (user.GetUserRoles().Any(x => x.Name == Settings.Default.cashier_role))
                        {
                            TitanPosApi.OpenSession(user.Name, out var error, out var err_code);
                            break;
                        }
                    }
                }
            } catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
