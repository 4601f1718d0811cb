/*
 * Adapts the front-office cash-register interface to a fiscal register reached through the static
 * TitanPosApi client. Start copies the shared static cashRegisterSettings into that client before
 * any other call. Shift commands, sale, refund and cancellation cheques, pay-in, pay-out and
 * printing each call TitanPosApi and then, in most cases, request an X report, whose counters
 * GetCashSum and GetIncomeSum turn into the totals of the returned CashRegisterResult. DoCheque
 * saves the last sold order and its cheque number in application settings, so a later refund of
 * that same order is sent as a cancellation. A per-shift order list in TitanPosPlugin.OrderCounter
 * is cleared when a shift opens and summarised into TitanPosApi.SetOrders before the Z report.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.TitanPosPlugin;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// The device object handed to the host. Deriving from MarshalByRefObject lets calls cross an
    /// application-domain boundary, and InitializeLifetimeService returning null keeps the remote
    /// proxy from expiring.
    /// </summary>
    internal sealed partial class TitanPosCashRegister : MarshalByRefObject, ICashRegister, IDevice, IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance. The constructor and Setup overwrite it, Start
        /// reads it and GetDeviceInfo reports it; the settings last written win.
        /// </summary>
        public static CashRegisterSettings cashRegisterSettings;

        public Guid DeviceId => this.deviceId;

        public string DeviceName => "TitanPos";

        /// <summary>
        /// A null lease makes the remoting object live as long as its application domain instead of
        /// timing out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private readonly Guid deviceId;

        /// <summary>
        /// Becomes Activated only when Start gets past CheckError. CheckError, Stop, RemoveDevice
        /// and a failed Start set it back to Deactivated.
        /// </summary>
        private State state = State.Deactivated;

        /// <summary>
        /// Text of the last start failure or CheckError error, shown through GetDeviceInfo.
        /// </summary>
        private string state_message;

        /// <summary>
        /// Set to the API token in Start and reported as the serial number in every
        /// CashRegisterResult.
        /// </summary>
        private string serial;

        private int? shift_number;



        /// <summary>
        /// Only stores the settings. The connection to the register is made later, in Start.
        /// </summary>
        public TitanPosCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            cashRegisterSettings = settings;
            this.deviceId = deviceId;
        }

        public void Dispose()
        {
        }

        public DeviceInfo GetDeviceInfo()
        {
            return new DeviceInfo { State = this.state, Comment = this.state_message, Settings = cashRegisterSettings };
        }

        /// <summary>
        /// Configures the API, clears any stored session, initialises the connection and reopens a
        /// session for the last stored user. Any exception, including the DeviceNotStartedException
        /// thrown by CheckError, is caught here: it is logged, its message is kept for
        /// GetDeviceInfo and the device stays Deactivated.
        /// </summary>
        public void Start()
        {
            try
            {
                // Wraps the raw settings in typed accessors. Every value must reach TitanPosApi
                // before Init, because the later API calls read these static fields.
                var settings = new TitanPosCashRegisterSettings(cashRegisterSettings);
                TitanPosApi.Server = settings.IpAddressSetting.Value;
                TitanPosApi.Token = settings.TokenSetting.Value;
                TitanPosApi.Pin = settings.PinSetting.Value;
                TitanPosApi.vendorId = settings.PrinterVendorSetting.Value;
                TitanPosApi.productId = settings.PrinterProductSetting.Value;
                TitanPosApi.spoolName = settings.SpoolNameSetting.Value;
                TitanPosApi.tradeName = settings.TradeNameSetting.Value;
                TitanPosApi.prepaymentName = settings.PrepaymentNameSetting.Value;
                TitanPosApi.printerFeed = settings.PrinterFeedSetting.Value;
                TitanPosApi.printercp866 = settings.PrinterEncodingSetting.Value;
                TitanPosApi.lineWidth = settings.LineWidthSetting.Value;
                TitanPosApi.setOrders = settings.SetOrdersSetting;

                // The token doubles as the register serial number.
                serial = TitanPosApi.Token;
                // A session id persisted by an earlier run is released before Init. Stop and
                // RemoveDevice blank it, so after a clean stop this is skipped.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.session)) TitanPosApi.ClearSession(Properties.Settings.Default.session);
                TitanPosApi.Init(out var error);
                CheckError(error);

                // userId is written by DoOpenSession and DoZReport. Guid.Empty means no user has
                // been stored yet, so no session is opened.
                if (Properties.Settings.Default.userId != Guid.Empty)
                {
                    // Init's error was checked above, so only the session-opening error is left
                    // to check below.
                    TitanPosApi.OpenSession(PluginContext.Operations.GetUserById(Properties.Settings.Default.userId).Name, out error, out _);
                }


                // A non-empty error throws out of CheckError into the catch block, so the
                // Activated state below is reached only when the error is empty.
                if(!CheckError(error)) return;

                state = State.Activated;

                PluginContext.Log.Info($"Device: '{DeviceName} ({deviceId})' was started.");


            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                state_message = ex.Message;
                state = State.Deactivated;
            }
        }


        /// <summary>
        /// Persists the user first, so that Start can reopen a session for them after a restart.
        /// Then it opens a session and a shift and empties the per-shift order list.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, Data.Security.IUser user, IViewManager viewManager)
        {
            Properties.Settings.Default.userId = user.Id;
            Properties.Settings.Default.Save();

            TitanPosApi.OpenSession(user.Name, out string error, out string error_code);
            CheckError(error);
            TitanPosApi.OpenShift(out error, out error_code);

            // Starts the shift with an empty order list, so DoZReport counts only the orders
            // registered during this shift.
            TitanPosPlugin.OrderCounter.Update((data) =>
            {
                data.orders = new List<TitanPosOrder>();
            });

            // When OpenShift reports code "11", the session is closed for this user and the
            // shift opening is tried once more.
            if (!string.IsNullOrEmpty(error_code) && error_code == ResponseCodes.ShiftClosed)
            {
                TitanPosApi.CloseSession(user.Name, out error);
                TitanPosApi.OpenShift(out error, out error_code);
            }

            // If the retry still reports "11", the register data is returned without checking the
            // error.
            if (!string.IsNullOrEmpty(error_code) && error_code == ResponseCodes.ShiftClosed)
            {
                return GetCashRegisterData();
            }

            // Otherwise the error of the last OpenShift call decides the outcome; the OpenSession
            // error was checked before the shift was opened.
            CheckError(error);

            return GetCashRegisterData();
        }


        /// <summary>
        /// Null or empty means success and returns true. Any other text deactivates the device,
        /// stores the message and throws DeviceNotStartedException, so callers never see false.
        /// </summary>
        private bool CheckError(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                state = State.Deactivated;
                state_message = error;
                throw new DeviceNotStartedException(error);
            }

            return true;
        }

        /// <summary>
        /// Used on the cheque paths. It throws PaymentActionFailedException but leaves the device
        /// state unchanged, so a failed payment does not deactivate the register.
        /// </summary>
        private bool CheckErrorPayment(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                throw new PaymentActionFailedException(error, false);
            }

            return true;
        }

        /// <summary>
        /// Releases the stored session and blanks it, so the next Start does not try to clear it
        /// again.
        /// </summary>
        public void Stop()
        {
            state = State.Deactivated;
            
            TitanPosApi.ClearSession(Properties.Settings.Default.session);

            Properties.Settings.Default.session = "";
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The order matters: Start reads the static settings field, so the new settings have to be
        /// stored between Stop and Start.
        /// </summary>
        public void Setup(DeviceSettings settings)
        {
            Stop();

            TitanPosCashRegister.cashRegisterSettings = (CashRegisterSettings) settings;

            Start();
        }

        /// <summary>
        /// Does the same as Stop: deactivates the device and releases and blanks the persisted
        /// session.
        /// </summary>
        public void RemoveDevice()
        {
            state = State.Deactivated;

            TitanPosApi.ClearSession(Properties.Settings.Default.session);

            Properties.Settings.Default.session = "";
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// A closed shift is not treated as an error. The error text AVQFR_SHIFT_IS_CLOSED is
        /// checked before CheckError and returns a result holding only nulls, while any other error
        /// throws.
        /// </summary>
        public CashRegisterResult GetCashRegisterData(GetCashRegisterStatusTask task)
        {
            var report = TitanPosApi.XReport(out var error, out _);
            if (error == ResponseCodes.ShiftClosedError) return new CashRegisterResult(null, null, null);
            CheckError(error);
            return new CashRegisterResult(
                GetCashSum(report),
                GetIncomeSum(report),
                this.shift_number,
                this.serial,
                report.DocNumber?.ToString());
        }

        /// <summary>
        /// The overload without a task, used after opening a session, printing text and bill
        /// cheques. Its behaviour is the same as the task overload, including the closed-shift
        /// case.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            var report = TitanPosApi.XReport(out var error, out _);

            if (error == ResponseCodes.ShiftClosedError) return new CashRegisterResult(null, null, null);
            
            CheckError(error);

            return new CashRegisterResult(
                GetCashSum(report),
                GetIncomeSum(report),
                this.shift_number,
                this.serial,
                report.DocNumber?.ToString());
        }


        /// <summary>
        /// Summarises the shift's stored orders and sends the counts and sums to SetOrders. It then
        /// closes the session and, once that succeeded, empties the order storage; the report
        /// returned by the close supplies the final totals.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession session, ZReportTask task, Data.Security.IUser user, IViewManager viewManager)
        {
            PluginContext.Log.Info($"DoZReport Current data in order storage: {TitanPosPlugin.OrderCounter.Snapshot().orders?.Count}");


            PluginContext.Log.Info(JsonConvert.SerializeObject(TitanPosPlugin.OrderCounter.Snapshot(), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

            // A missing list is treated as empty, so every count and sum sent below is zero.
            var orders = TitanPosPlugin.OrderCounter.Snapshot().orders ?? new List<TitanPosOrder>();
            var check_count = orders.Count;
            var sum = orders.Sum(x => x.ResultSum);

            // Sales are billed orders that are not linked to a stornoed order through
            // StornedOrderId.
            var sale_count = orders.Where(x => x.Status == OrderStatus.Bill && !x.StornedOrderId.HasValue).Count();
            var sale_sum = orders.Where(x => x.Status == OrderStatus.Bill && !x.StornedOrderId.HasValue).Sum(x => x.ResultSum);

            // Billed orders that carry a StornedOrderId count as refunds. Every order with a
            // positive DiscountSum is then added again, with its discount amount. Example: one
            // plain sale of 1000 with a discount of 100 gives sale 1/1000 and refund 1/100.
            var refund_count = orders.Where(x => x.Status == OrderStatus.Bill && x.StornedOrderId.HasValue).Count();
            var refund_sum = orders.Where(x => x.Status == OrderStatus.Bill && x.StornedOrderId.HasValue).Sum(x => x.ResultSum);
            refund_count += orders.Where(x => x.DiscountSum > 0).Count();
            refund_sum += orders.Where(x => x.DiscountSum > 0).Sum(x => x.DiscountSum);

            // Deleted orders are reported as storno, and their ResultSum is added up.
            var storno_count = orders.Where(x => x.Status == OrderStatus.Deleted).Count();
            var storno_sum = orders.Where(x => x.Status == OrderStatus.Deleted).Sum(x => x.ResultSum);

            // Orders still New or WaitingForPreliminaryPayment are reported as open at shift
            // close.
            var open_shift_count = orders.Where(x => x.Status == OrderStatus.New || x.Status == OrderStatus.WaitingForPreliminaryPayment).Count();
            var open_shift_sum = orders.Where(x => x.Status == OrderStatus.New || x.Status == OrderStatus.WaitingForPreliminaryPayment).Sum(x => x.ResultSum);

            TitanPosApi.SetOrders(
                check_count, sum,
                sale_count, sale_sum,
                refund_count, refund_sum,
                storno_count, storno_sum,
                open_shift_count, open_shift_sum
                );

            var report = TitanPosApi.CloseSession(user.Name, out var error);

            // Stores the closing user, so Start reopens a session under this name.
            Properties.Settings.Default.userId = user.Id;
            Properties.Settings.Default.Save();

            CheckError(error);

            // The storage is emptied and saved only once the shift is closed, so a retried Z
            // report sends the same statistics.
            TitanPosPlugin.OrderCounter.RemoveAllData();
            TitanPosPlugin.OrderCounter.Save();
            return new CashRegisterResult(
                GetCashSum(report),
                GetIncomeSum(report),
                this.shift_number,
                this.serial,
                report.DocNumber?.ToString());
        }

        /// <summary>
        /// Always reports SessionStatus 1, without asking the device.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            return new CashRegisterStatus
            {
                SessionStatus = 1,
            };
        }

        /// <summary>
        /// Prints the X report. Any exception, including a CheckError throw, is logged and turned
        /// into a result holding only nulls, so a failed X report never reaches the caller as an
        /// exception.
        /// </summary>
        public CashRegisterResult DoXReport(XReportTask task, Data.Security.IUser user, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.Info("DoXReport");
                var report = TitanPosApi.XReportPrint(out var error);
                CheckError(error);

                var result = new CashRegisterResult(
                    GetCashSum(report),
                    GetIncomeSum(report),
                    this.shift_number,
                    this.serial,
                    report.DocNumber?.ToString());

                PluginContext.Log.Info(JsonConvert.SerializeObject(result));

                return result;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

                return new CashRegisterResult(null, null, null);
            }
        }

        /// <summary>
        /// Cash in the drawer is the sum of the auxiliary totals with TypeFlag 1 (the flag
        /// GetPayments gives cash), plus deposits, minus withdrawals and issued cash. Example: cash
        /// totals 5000, deposit 1000, withdrawal 300, issued 200 gives 5500. Missing counters give
        /// 0.
        /// </summary>
        public decimal GetCashSum(Report report)
        {
            if (report.CurrCounters == null) return 0;
            return report.CurrCounters.SelectMany(x => x.AuxTotals).Where(a => a.TypeFlag == 1).Sum(a => a.Sum) +
                   report.CurrCounters.Sum(x => x.DepositSum) - report.CurrCounters.Sum(x => x.WithdrawSum) -
                   report.CurrCounters.Sum(x => x.IssuingCashSum);
        }



        /// <summary>
        /// Income adds up every auxiliary total whatever its TypeFlag. Example: cash 5000 and card
        /// 3000 give 8000. Missing counters give 0.
        /// </summary>
        public decimal GetIncomeSum(Report report)
        {
            if (report.CurrCounters == null) return 0;
            return report.CurrCounters.SelectMany(x => x.AuxTotals).Sum(a => a.Sum);
        }

        public CashRegisterResult DoPayIn(PayInTask task, Data.Security.IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Pay In: '{0} ({1})'", task.Sum, cashier?.Name);

            // A closed shift, reported either by the deposit or by the X report that follows,
            // returns a result holding only nulls instead of throwing.
            TitanPosApi.PayIn(task.Sum, cashier.Name, out var error, out _);
            if (error == ResponseCodes.ShiftClosedError) return new CashRegisterResult(null, null, null);
            CheckError(error);
            var report = TitanPosApi.XReport(out error, out _);

            if (error == ResponseCodes.ShiftClosedError) return new CashRegisterResult(null, null, null);

            CheckError(error);

            return new CashRegisterResult(
                GetCashSum(report),
                GetIncomeSum(report),
                this.shift_number,
                this.serial,
                report.DocNumber?.ToString());
        }

        public CashRegisterResult DoPayOut(PayOutTask task, Data.Security.IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("DoPayOut: '{0} ({1})'", task.Sum, cashier?.Name);

            // PayOut returns no error code, so unlike DoPayIn every error here, including a closed
            // shift, goes through CheckError and throws DeviceNotStartedException.
            TitanPosApi.PayOut(task.Sum, cashier.Name, out var error);
            CheckError(error);

            var report = TitanPosApi.XReport(out error, out _);

            CheckError(error);

            return new CashRegisterResult(
                GetCashSum(report),
                GetIncomeSum(report),
                this.shift_number,
                this.serial,
                report.DocNumber?.ToString());
        }

        /// <summary>
        /// Only logs the call; nothing is sent to the register.
        /// </summary>
        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayIdle.", DeviceName, deviceId);
        }

        /// <summary>
        /// Only logs the call; the display text is not sent anywhere.
        /// </summary>
        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayText.", DeviceName, deviceId);
        }

        /// <summary>
        /// Reads the overrides from TitanPosConfiguration under upper-cased keys. Font0Width falls
        /// back to 38 when the key is missing or is not an integer. Font1Width copies it and
        /// Font2Width is half, by integer division: 38 and 39 both give 19.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            TitanPosConfiguration.CashRegisterDriverParameters.TryGetValue("IsCancellationSupported".ToUpper(), out string isCancellationSupportedValue);
            var isCancellationSupported = isCancellationSupportedValue.ToBoolOrDefault(false);

            TitanPosConfiguration.CashRegisterDriverParameters.TryGetValue("ZeroCashOnClose".ToUpper(), out string zeroCashOnCloseValue);
            var zeroCashOnClose = zeroCashOnCloseValue.ToBoolOrDefault(true);

            TitanPosConfiguration.CashRegisterDriverParameters.TryGetValue("Font0Width".ToUpper(), out string font0WidthValue);

            var font0Width = 38;
            if (int.TryParse(font0WidthValue, out var width))
            {
                font0Width = width;
            }

            return new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintLogo = false,
                CanPrintImage = false,
                CanPrintQRCode = true,

                CanUseFontSizes = true,
                Font0Width = font0Width,
                Font1Width = font0Width,
                Font2Width = font0Width / 2,

                IsCancellationSupported = isCancellationSupported,
                ZeroCashOnClose = zeroCashOnClose,
                IsBillTaskSupported = true,
                PrintNonFiscalPrepayCheque = false

            };
        }

        /// <summary>
        /// Does nothing. IsDrawerOpened below always reports the drawer as closed.
        /// </summary>
        public void OpenDrawer(Data.Security.IUser user, IViewManager viewManager)
        {
        }

        public bool IsDrawerOpened()
        {
            return false;
        }

        /// <summary>
        /// Reports an empty list of supported commands.
        /// </summary>
        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Get query info.", DeviceName, deviceId);

            var supported_commands = new List<SupportedCommand>();

            return new QueryInfoResult(supported_commands, false);
        }

        /// <summary>
        /// Only logs the call and returns null.
        /// </summary>
        public DirectIoResult DirectIo(DirectIoTask task, Data.Security.IUser user, IViewManager vm)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. DirectIo.", DeviceName, deviceId);
            return null;
        }

        /// <summary>
        /// Handles two kinds of cheque. Refunds and cancellations form the first branch; every
        /// other cheque is a sale, which can also issue cash. Both branches update the plugin
        /// counters, read an X report and take the cheque number and position from the last Deposit
        /// returned. Exceptions are logged and rethrown unchanged.
        /// </summary>
        public CashRegisterResult DoCheque(Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Resto.Front.Api.UI.IViewManager viewManager, IOperationDataContext context, IOperationService os)
        {
            try
            {
                // The order may be null. It is only passed to GetSaleRequest, where it is used for
                // logging.
                var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                PluginContext.Log.Info(JsonConvert.SerializeObject(chequeTask));

                string error = null;

                if (chequeTask.IsCancellation || chequeTask.IsRefund)
                {
                    // The cheque counts as the same one only when this order was the last one sold
                    // and no refund or cancellation has cleared the record since.
                    var is_same=chequeTask.OrderId == Properties.Settings.Default.last_cheque ;

                    Deposit data_cheque = null;
                    if (is_same)
                    {
                        // The last sold cheque is cancelled by the cheque number saved after its
                        // sale.
                        data_cheque = TitanPosApi.Cancellation(Properties.Settings.Default.last_cheque_number, out error);
                    }
                    else
                    {
                        // Any other order is refunded line by line, as built by GetRefundRequests.
                        // Each refund's error goes through CheckErrorPayment, so a failure throws
                        // PaymentActionFailedException and refunds already sent stay sent.
                        foreach (var request in GetRefundRequests(chequeTask))
                        {
                            data_cheque = TitanPosApi.Refund(request.money_back, out error);
                            CheckErrorPayment(error);
                        }
                    }

                    CheckErrorPayment(error);

                    // Refunds lower the plugin counters by the cash part and by the cash plus card
                    // total.
                    TitanPosPlugin.ChangeCounter(-chequeTask.CashPayment,
                        -(chequeTask.CashPayment +
                          (chequeTask.CardPayments.Sum(a => a.Sum))));

                    // Clears the last-cheque record, so a further refund of the same order goes
                    // through the per-line refund path.
                    Properties.Settings.Default.last_cheque = Guid.Empty;
                    Properties.Settings.Default.last_cheque_number = 0;
                    Properties.Settings.Default.Save();

                    var report = TitanPosApi.XReport(out error, out _);

                    CheckErrorPayment(error);

                    return new CashRegisterResult(
                        GetCashSum(report),
                        GetIncomeSum(report),
                        this.shift_number,
                        this.serial,
                        data_cheque.Number.ToString(),
                        data_cheque.Number,
                        null,
                        data_cheque.Position);
                }
                else if (!chequeTask.IsRefund && !chequeTask.IsCancellation)
                {
                    
                    decimal cash_sum = 0;
                    Deposit data_cheque = null;

                    // A sale line whose code equals the configured cash-service article is not
                    // sold. Its sum is paid out through IssuingCash, kept in cash_sum, and the
                    // line is removed before the remaining lines are sold.
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.cash_service_article))
                    {
                        if (chequeTask.Sales.Any(x => x.Code == Properties.Settings.Default.cash_service_article))
                        {
                            PluginContext.Log.Info("Issuing Cash");
                            var cash_service_sale =
                                chequeTask.Sales.FirstOrDefault(x =>
                                    x.Code == Properties.Settings.Default.cash_service_article);
                            cash_sum = cash_service_sale?.Sum ?? 0;
                            data_cheque = TitanPosApi.IssuingCash(cash_service_sale.Sum ?? 0, out error);

                            CheckErrorPayment(error);

                            chequeTask.Sales.Remove(cash_service_sale);
                        }
                    }

                    if (chequeTask.Sales.Count > 0)
                    {
                        // The result of this first call is dropped, but the call changes
                        // chequeTask. It takes cash_sum off the card payments and off ResultSum,
                        // and the second call then builds the request from the reduced values.
                        // Example: ResultSum 1500, card 1500 and an issued line of 500 leave a
                        // card payment of 1000 and a TotalSum of 1000.
                        GetSaleRequest(chequeTask, cash_sum, order);
                        // The prepayment flag is set whenever the cheque lists any prepayment ids.
                        // The receipt e-mail and the electronic-only option are passed on from the
                        // task.
                        data_cheque = TitanPosApi.Sale(GetSaleRequest(chequeTask, 0, order),
                            chequeTask.OrderId,
                            chequeTask.PrepaymentIds.Count > 0,
                            out error,
                            chequeTask.OfdEmail,
                            chequeTask.IsOfdElectronicChequeOnly);

                        CheckErrorPayment(error);
                    }


                    // Sales raise the plugin counters by the cash part and by the cash plus card
                    // total.
                    TitanPosPlugin.ChangeCounter(chequeTask.CashPayment,
                        chequeTask.CashPayment +
                        (chequeTask.CardPayments.Sum(a => a.Sum)));

                    // Records which cheque number belongs to this order.
                    TitanPosPlugin.OrderData.AddData(new StorageData { orderId = chequeTask.OrderId, number = data_cheque.Number });

                    var report = TitanPosApi.XReport(out error, out _);

                    CheckErrorPayment(error);

                    // Remembers this order and its cheque number, so an immediate refund of it
                    // becomes a cancellation.
                    Properties.Settings.Default.last_cheque = chequeTask.OrderId;
                    Properties.Settings.Default.last_cheque_number = data_cheque.Number;
                    Properties.Settings.Default.Save();

                    return new CashRegisterResult(
                        GetCashSum(report),
                        GetIncomeSum(report),
                        this.shift_number,
                        this.serial,
                        data_cheque?.Number.ToString(),
                        data_cheque?.Number,
                        null,
                        data_cheque?.Position);
                }
                else
                {
                    PluginContext.Log.Info(JsonConvert.SerializeObject(chequeTask));
                    throw new Exception("Неизвестная операция");
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the host receives the original exception.
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Builds the sale request from the task: header, footer, lines and payments. It also
        /// writes the total, reduced by cash_sum, back into chequeTask.ResultSum, so every call
        /// with a non-zero cash_sum lowers it again.
        /// </summary>
        private Sale GetSaleRequest(ChequeTask chequeTask, decimal cash_sum = 0, IOrder order = null)
        {
            var result = new Sale();

            if (Properties.Settings.Default.printCheckTableInfo)
            {
                try
                {
                    // The seat list is the last word of each distinct guest name, joined with
                    // commas: "Guest 1" and "Guest 2" give "1, 2". Any exception here is logged
                    // and leaves the header empty.
                    result.Header =
                        $"\r\nСчёт №{chequeTask.OrderNumber} Столик №{chequeTask.TableNumber} Место №{chequeTask.Sales.Select(x => x.GuestName ?? "").Distinct().Select(x => x.Split(' ').Last()).Aggregate((a, b) => $@"{a}, {b}")}";
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }
                
            }

            var cheque_text = TitanPosApi.GetChequeText(chequeTask.TextBeforeCheque?.Markup);

            // The text-before-cheque goes on a new line after the table header, or stands alone
            // when there is no header.
            if (cheque_text != null) result.Header = result.Header == null ? cheque_text : $"{result.Header}\n{cheque_text}";

            result.Footer = TitanPosApi.GetChequeText(chequeTask.TextAfterCheque?.Markup);
            result.Lines = GetItems(chequeTask);
            result.Payments = GetPayments(chequeTask, cash_sum);

            // This branch only logs the prepaid order; it does not change the request.
            if (order != null && order.WasPrepaid && chequeTask.PrepaymentSum == 0)
            {
                PluginContext.Log.Info("order != null && order.WasPrepaid && chequeTask.PrepaymentSum == 0");
                PluginContext.Log.Info("Order is " + JsonConvert.SerializeObject(order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            }

            // The document discount is the sum of the line discounts, after GetItem has recomputed
            // them.
            result.DiscountSum = result.Lines.Sum(a => a.DiscountSum);
            result.Refund = chequeTask.IsRefund;
            result.TotalSum = chequeTask.ResultSum = chequeTask.ResultSum - cash_sum;

            return result;
        }

        /// <summary>
        /// Splits a refund into one request per sale line. Every line except the last gets payments
        /// in proportion to its sum; the last gets whatever remains of each payment, so the totals
        /// per payment type match the originals. Example: card 600 and cash 400 on a total of 1000,
        /// with lines of 300 and 700, give card 180 and cash 120, then card 420 and cash 280.
        /// </summary>
        private List<RefundData> GetRefundRequests(ChequeTask chequeTask)
        {
            var result_data = new List<RefundData>();
            var payments = GetPayments(chequeTask);

            // With a single sale, Take(0) is empty and the whole payment list goes to that sale
            // below.
            foreach (var sale in chequeTask.Sales.Take(chequeTask.Sales.Count - 1))
            {
                result_data.Add(GetRefundRequest(chequeTask, sale, payments));
            }

            for (int i = 0; i < payments.Count; i++)
            {
                // The index i lines up with each proportional list because GetPayments(list, ...)
                // adds one entry per input payment, in the same order.
                payments[i].Sum -= result_data.Sum(a => a.money_back.Payments[i].Sum);
            }

            result_data.Add(GetRefundRequest(chequeTask, chequeTask.Sales.LastOrDefault(), payments, true));

            PluginContext.Log.Info("Refund requests: " + Newtonsoft.Json.JsonConvert.SerializeObject(result_data));

            return result_data;
        }

        private RefundData GetRefundRequest(ChequeTask chequeTask, ChequeSale sale, List<Payment> payments, bool last = false)
        {
            RefundData result = new RefundData();
            result.money_back = new Sale();

            result.money_back.Lines = new List<Item>();
            // Any prepayment on the cheque marks the line as prepaid, which makes its code type 4.
            result.money_back.Lines.Add(GetItem(sale, chequeTask.PrepaymentSum > 0));

            result.money_back.Payments = last ? payments :GetPayments(payments, chequeTask.ResultSum, sale.Sum ?? 0);
            // The discount is dropped and the price becomes total divided by quantity, so the line
            // carries its net price. Example: total 270 for quantity 3 gives 90. A quantity of
            // zero makes this decimal division throw DivideByZeroException.
            result.money_back.Lines.ForEach(x =>
            {
                x.DiscountSum=0;
                x.Price = x.TotalSum/x.Quantity;
            });
            result.money_back.Refund = true;
            result.money_back.TotalSum = sale.Sum??0;
            result.money_back.Header = TitanPosApi.GetChequeText(chequeTask.TextBeforeCheque?.Markup);
            result.money_back.Footer = TitanPosApi.GetChequeText(chequeTask.TextAfterCheque?.Markup);
            return result;
        }

        /// <summary>
        /// Scales each payment by sum/full and rounds it to cents. The rounding residue is added to
        /// the last payment, so the parts add up exactly to sum. Example: payments of 100, 100 and
        /// 100, full 300, sum 100 give 33.33, 33.33 and 33.34. A full of zero throws
        /// DivideByZeroException; an empty payment list gives an empty list.
        /// </summary>
        private List<Payment> GetPayments(List<Payment> payments, decimal full, decimal sum)
        {
            var result_payments = new List<Payment>();
            var rest_sum = sum;

            PluginContext.Log.Info("Rest_sum: " + rest_sum);


            foreach (var payment in payments)
            {
                var payment_sum = Math.Round(payment.Sum * sum / full, 2);

                PluginContext.Log.Info("Rest_sum: " + rest_sum);

                rest_sum -= payment_sum;
                result_payments.Add(new Payment
                {
                    Sum = payment_sum,
                    TypeFlag = payment.TypeFlag,
                    Description = payment.Description
                });
            }

            PluginContext.Log.Info("Rest_sum: " + rest_sum);

            if (rest_sum != 0 && result_payments.Count > 0)
            {
                PluginContext.Log.Info("Payment was: " + result_payments.LastOrDefault().Sum);


                result_payments.LastOrDefault().Sum += rest_sum;

                PluginContext.Log.Info("Payment after: " + result_payments.LastOrDefault().Sum);
            }

            return result_payments;
        }
        private List<Payment> GetPayments(ChequeTask chequeTask, decimal sum  = 0)
        {
            var payments = new List<Payment>();


            // A zero total yields no payments, and the card payments are left untouched.
            if (chequeTask.ResultSum == 0) return payments;

            var rest_sum = sum;

            // Uses up sum against the card payments in their order, changing
            // chequeTask.CardPayments in place. A card that is fully used up is left out. With no
            // registry id the type is 2; otherwise GetPaymentType maps it.
            foreach (var card_payment in chequeTask.CardPayments)
            {
                var current_sum = Math.Min(card_payment.Sum, rest_sum);
                card_payment.Sum -= current_sum;
                rest_sum -= current_sum;
                if (card_payment.Sum > 0)
                {
                    payments.Add(new Payment { TypeFlag = string.IsNullOrEmpty(card_payment.PaymentRegisterId?.ToLower()) ? 2 : GetPaymentType(card_payment.PaymentRegisterId?.ToLower()), Sum = card_payment.Sum, Description = GetName(card_payment) });
                }
            }

            // Cash is a single entry with TypeFlag 1.
            if (chequeTask.CashPayment > 0)
            {
                payments.Add(new Payment
                {
                    TypeFlag = 1,
                    Sum = chequeTask.CashPayment,
                });
            }

            // On a sale, a prepayment is listed as type 3 under the configured prepayment name.
            if (chequeTask.PrepaymentSum > 0 && !chequeTask.IsRefund && !chequeTask.IsCancellation)
            {
                payments.Add(new Payment
                {
                    TypeFlag = 3,
                    Sum = chequeTask.PrepaymentSum,
                    Description = TitanPosApi.prepaymentName
                });

            }

            // On a refund or cancellation, the order's prepay payments are listed instead: cash as
            // type 1, anything else as type 2 under its type name. If the order is not found, the
            // whole prepayment is listed as cash.
            if (chequeTask.PrepaymentSum > 0)
            {
                if (chequeTask.IsRefund || chequeTask.IsCancellation)
                {
                    var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                    var items = order?.Payments.Where(a => a.IsPrepay);

                    if (items == null)
                    {
                        payments.Add(new Payment
                        {
                            TypeFlag = 1,
                            Sum = chequeTask.PrepaymentSum
                        });
                    }
                    else
                    {
                        foreach (var i in items)
                        {
                            payments.Add(new Payment
                            {
                                TypeFlag = i.Type.Kind == PaymentTypeKind.Cash ? 1 : 2,
                                Sum = i.Sum,
                                Description = i.Type.Kind == PaymentTypeKind.Cash ? null : i.Type.Name
                            });
                        }
                    }
                }
            }


            return payments;
        }

        /// <summary>
        /// The caller passes the id lower-cased. "cashless" gives 2, "cash" gives 1 and any other
        /// id gives 3.
        /// </summary>
        private int GetPaymentType(string type)
        {
            switch (type)
            {
                case "cashless":
                    return 2;
                case "cash":
                    return 1;
            }
            return 3;
        }

        private string GetName(ChequePayment card_payment)
        {
            return card_payment.Name;
        }

        /// <summary>
        /// Lines are marked as prepaid only when the cheque has prepayment ids and exactly one
        /// sale.
        /// </summary>
        public static List<Item> GetItems(ChequeTask chequeTask)
        {
            var result = new List<Item>();

            foreach (var item in chequeTask.Sales)
            {
                result.Add(GetItem(item, chequeTask.PrepaymentIds.Count > 0 && chequeTask.Sales.Count == 1));
            }

            return result;
        }

        /// <summary>
        /// Maps a cheque sale to a register line. The code comes from the numeric article code, or
        /// 0 when it is not numeric. A GTIN overrides it: its first digit becomes the code type and
        /// the rest the number, and int.Parse or long.Parse throw on characters that are not
        /// digits. Prepaid lines use code type 4.
        /// </summary>
        public static Item GetItem(ChequeSale item, bool prepay)
        {
            PluginContext.Log.Info("Get item: " + JsonConvert.SerializeObject(item));
            var codeType = 0;
            if (!long.TryParse(item.Code, out var code))
            {
                code = 0;
            }

            if (!string.IsNullOrEmpty(item.GtinCode))
            {
                codeType = int.Parse(item.GtinCode.Substring(0, 1));
                code = long.Parse(item.GtinCode.Substring(1));
            }

            if (prepay)
            {
                codeType = 4;
            }

            var result = new Item
            {
                Goods = new Code
                {
                    CodeType = codeType,
                    Barcode = code.ToString(),
                    Name = item.Name
                },
                DiscountSum = (item.DiscountSum ?? 0) - (item.IncreaseSum ?? 0),
                Price = item.Price ?? 0,
                Quantity = item.Amount ?? 0,
                Tax = string.IsNullOrEmpty(item.TaxId) ? null : item.TaxId,
                TotalSum = item.Sum ?? 0,
            };
            
            // A net markup is moved into the price per unit. Example: price 100, quantity 2 and a
            // markup of 20 give a discount of -20, which becomes price 110 with discount 0.
            if (result.DiscountSum < 0)
            {
                result.Price -= result.DiscountSum / result.Quantity;
                result.DiscountSum = 0;
            }

            // The commodity mark is sent as Base64 of its UTF-8 bytes. The barcode becomes the 14
            // characters of the mark starting at index 2, and a mark shorter than 16 characters
            // makes Substring throw.
            result.MarkSI = item.CommodityMark == null ? null : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(item.CommodityMark));
            if (!string.IsNullOrEmpty(item.CommodityMark)) result.Goods.Barcode = item.CommodityMark.Substring(2, 14);
            
            PluginContext.Log.Info($"Diff: {result.Price * result.Quantity - result.TotalSum}");

            // The final discount is always price times quantity minus total, rounded to cents,
            // whatever was set above. With the markup example and a total of 220 it is 0.
            result.DiscountSum = Math.Round(result.Price * result.Quantity - result.TotalSum, 2);
            return result;
        }

        /// <summary>
        /// Sends the document markup, which may be null, straight to the printer and then returns
        /// the current register data.
        /// </summary>
        public CashRegisterResult PrintText(PrintTextTask task, Data.Security.IUser user, IViewManager v)
        {
            var xdoc = task.Document?.Markup;
            PluginContext.Log.Info($"Print text: {xdoc?.ToString()}");
            TitanPosApi.PrintDocument(xdoc);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Only logs the call and returns the register data; nothing is printed.
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. BillCheque.", DeviceName, deviceId);
            return GetCashRegisterData();
        }

        /// <summary>
        /// Returns an empty result without contacting the register.
        /// </summary>
        public Resto.Front.Api.Data.Device.Results.CheckFfd12MarkingResult CheckFfd12Marking(Resto.Front.Api.Data.Device.Tasks.CheckFfd12MarkingTask task)
        {
            return new Resto.Front.Api.Data.Device.Results.CheckFfd12MarkingResult();
        }
    }
}
