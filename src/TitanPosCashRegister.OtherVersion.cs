/*
 * Connects the front system's cash register interface to the static TitanPosApi client. Start
 * copies the device settings into TitanPosApi, clears any persisted session, initialises the
 * client and reopens a session for the last saved user. Stop and RemoveDevice clear the session
 * and blank the persisted identifier. Shift and cheque operations call the API and turn its error
 * strings into exceptions through CheckError or CheckErrorPayment. Most operations then read an X
 * report and build a CashRegisterResult from GetCashSum and GetIncomeSum. State is shared through
 * the static settings field, Properties.Settings.Default (userId, session, last_cheque,
 * last_cheque_number) and the TitanPosPlugin.OrderCounter and OrderData stores.
 */
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.PrintDocument;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceSettings = Resto.Front.Api.Data.Device.Settings.DeviceSettings;
using PaymentItem = Resto.Front.Api.Data.Payments.IPaymentItem;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Фискальный регистратор.
    /// </summary>
    internal sealed class TitanPosCashRegister : MarshalByRefObject, ICashRegister
    {
        public override object InitializeLifetimeService()
        {
            // Вставленный этот код заставляет MarshalByRefObject существовать вечно.
            return null;
        }
        /// <summary>
        /// Static, so all instances share it. Each constructor and Setup overwrites it, and Start
        /// and GetDeviceInfo read whatever value was assigned last.
        /// </summary>
        public static CashRegisterSettings cashRegisterSettings;
        /// <summary>
        /// Идентификатор устройства.
        /// </summary>
        private readonly Guid deviceId;
        /// <summary>
        /// Идентификатор устройства.
        /// </summary>
        public Guid DeviceId
        {
            get { return deviceId; }
        }

        /// <summary>
        /// Имя устройства.
        /// </summary>
        public string DeviceName
        {
            get { return "TitanPos"; }
        }

        /// <summary>
        /// Состояние устройства.
        /// </summary>
        private Data.Device.State state = Data.Device.State.BrokenOrNotConnected;
        /// <summary>
        /// Text of the last error that CheckError or Start recorded. GetDeviceInfo reports it as
        /// the device comment.
        /// </summary>
        private string state_message;
        /// <summary>
        /// Set to the API token in Start and passed as the serial number in every non-empty
        /// CashRegisterResult.
        /// </summary>
        private string serial;
        /// <summary>
        /// Passed as the shift number in every non-empty CashRegisterResult built here.
        /// </summary>
        private Int32? shift_number;

        /// <summary>
        /// Конструктор вызывается при загрузке каждого устройства.
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства из всех конфигураций устройств.</param>
        /// <param name="settings">Настройки устройства. Доступны так же через конфигурацию плагина.</param>
        public TitanPosCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            // Replaces the shared static settings, so constructing another device changes what
            // this one starts with.
            cashRegisterSettings = settings;
            this.deviceId = deviceId;
        }


        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

        #region IDevice

        /// <summary>
        /// Возвращает информацию об устройстве.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            // Comment stays null until Start or CheckError stores an error message.
            return new DeviceInfo { State = state, Comment = state_message, Settings = cashRegisterSettings };
        }

        /// <summary>
        /// Запуск устройства. Выполняется при старте системы если устройство активно.
        /// Выполняется при активации устройства, если до этого устройство было неактивное при старте системы.
        /// </summary>
        public void Start()
        {
            // Any exception in the steps below is caught, logged and turned into the
            // BrokenOrNotConnected state, so Start never throws to its caller.
            try
            {
                TitanPosCashRegisterSettings settings = new TitanPosCashRegisterSettings(cashRegisterSettings);
                // TitanPosApi keeps its configuration in static fields, so these assignments
                // configure the client for the whole process. They are made before any API call in
                // this method.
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

                // The token also serves as the serial number reported in results.
                serial = TitanPosApi.Token;

                // A session identifier persisted in application settings is cleared through the
                // API before initialisation. Stop and RemoveDevice blank the identifier after
                // clearing it, so a normal stop leaves nothing to clear here.
                if (!String.IsNullOrEmpty(Properties.Settings.Default.session))
                {
                    TitanPosApi.ClearSession(Properties.Settings.Default.session);
                }

                // Init reports failure only through the error string. CheckError turns a non-empty
                // string into DeviceNotStartedException, which the catch below handles.
                TitanPosApi.Init(out var error);
                CheckError(error);

                // userId is saved by DoOpenSession and DoZReport. When it is set, a session is
                // reopened under that user's name, so a restart keeps the cashier. Without it,
                // error still holds the Init result that has already been checked.
                if (!Guid.Empty.Equals(Properties.Settings.Default.userId))
                {
                    TitanPosApi.OpenSession(PluginContext.Operations.GetUserById(Properties.Settings.Default.userId).Name, out error, out _);
                }

                // CheckError throws on a non-empty error and otherwise returns true, so failures
                // reach the catch block below.
                if (!CheckError(error))
                    return;

                // The device becomes Ready only after every step above has succeeded.
                this.state = Data.Device.State.Ready;
                PluginContext.Log.Info(string.Format("Device: '{0} ({1})' was started.", DeviceName, deviceId));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                this.state_message = ex.Message;
                this.state = Data.Device.State.BrokenOrNotConnected;
            }
        }

        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser user, IViewManager viewManager)
        {
            // The user is persisted first, so Start can reopen a session for this user after a
            // restart.
            Properties.Settings.Default.userId = user.Id;
            Properties.Settings.Default.Save();
            TitanPosApi.OpenSession(user.Name, out var error, out var error_code);
            CheckError(error);

            // The result of OpenShift is examined only after the order storage has been reset.
            TitanPosApi.OpenShift(out error, out error_code);

            // The order list that DoZReport summarises starts empty at each shift open.
            // RemoveAllData is followed by an explicit empty list, so later readers get a non-null
            // list.
            TitanPosPlugin.OrderCounter.RemoveAllData();

            TitanPosPlugin.OrderCounter.GetData().orders = new List<TitanPosOrder>();
            TitanPosPlugin.OrderCounter.Save();

            // When the API answers ShiftClosed, the session is closed and OpenShift is tried
            // exactly once more.
            if (!String.IsNullOrEmpty(error_code) && error_code == ResponseCodes.ShiftClosed)
            {
                TitanPosApi.CloseSession(user.Name, out error);
                TitanPosApi.OpenShift(out error, out error_code);
            }

            // If the retry still reports ShiftClosed, the current register data is returned
            // without raising an error.
            if (!String.IsNullOrEmpty(error_code) && error_code == ResponseCodes.ShiftClosed)
            {
                return GetCashRegisterData();
            }

            // Any other error left by the last OpenShift call marks the device broken and throws.
            CheckError(error);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Turns an API error string into an exception. A non-empty string marks the device broken,
        /// stores the message and throws DeviceNotStartedException. Otherwise it returns true, so
        /// callers cannot get false.
        /// </summary>
        private bool CheckError(string error)
        {
            if (!String.IsNullOrEmpty(error))
            {
                state = Data.Device.State.BrokenOrNotConnected;
                state_message = error;
                throw new DeviceNotStartedException(error);
            }

            return true;
        }

        /// <summary>
        /// Same contract as CheckError, but throws PaymentActionFailedException and leaves the
        /// device state and message unchanged. The cheque operations use it.
        /// </summary>
        private bool CheckErrorPayment(string error)
        {
            if (!String.IsNullOrEmpty(error))
            {
                throw new PaymentActionFailedException(error);
            }

            return true;
        }

        /// <summary>
        /// Останов устройства. Выполняется при выходе при закрытии окна системы или деактивации устройства.
        /// </summary>
        public void Stop()
        {
            // The device is marked broken before the API call. Blanking the stored session
            // afterwards keeps Start from clearing it a second time.
            state = Data.Device.State.BrokenOrNotConnected;
            TitanPosApi.ClearSession(Properties.Settings.Default.session);            
            Properties.Settings.Default.session = "";
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Смена настроек устройства.
        /// </summary>
        public void Setup(DeviceSettings settings)
        {
            // Restarting is what applies new settings, because Start is the only place that copies
            // them into TitanPosApi's static fields.
            Stop();
            cashRegisterSettings = (CashRegisterSettings)settings;
            Start();
        }

        /// <summary>
        /// Делает какие-то действия с устройством при удалении этого устройства из конфигурации.
        /// </summary>
        public void RemoveDevice()
        {
            state = Data.Device.State.BrokenOrNotConnected;
            TitanPosApi.ClearSession(Properties.Settings.Default.session);
            Properties.Settings.Default.session = "";
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Reads an X report without printing it and derives the drawer and income totals from its
        /// counters.
        /// </summary>
        public CashRegisterResult GetCashRegisterData(GetCashRegisterStatusTask task)
        {
            Report report = TitanPosApi.XReport(out var error, out var resultDescription);

            // A closed shift yields a result with every value null instead of an exception, so
            // status queries do not mark the device broken.
            if (resultDescription == ResponseCodes.ShiftClosedError)
            {
                return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
            }
            CheckError(error);

            return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial,
                report.DocNumber, null, null);
        }
        /// <summary>
        /// Same logic as the overload above. Operations in this class call it to return current
        /// totals after their own work.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            Report report = TitanPosApi.XReport(out var error, out var resultDescription);

            if (resultDescription == ResponseCodes.ShiftClosedError)
            {
                return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
            }
            CheckError(error);

            return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial,
                report.DocNumber, null, null);
        }

        public CashRegisterResult DoZReport(ICafeSession session, ZReportTask task, IUser user, IViewManager viewManager)
        {
            // The stored order list is logged before it is summarised, as a record of what is sent
            // with the closing.
            PluginContext.Log.Info("DoZReport Current data in order storage: " + TitanPosPlugin.OrderCounter.GetData().orders?.Count);
            PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(TitanPosPlugin.OrderCounter.GetData(), new Newtonsoft.Json.JsonSerializerSettings()
                {
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                }));
            // A missing list is treated as empty, so every count and sum below is zero.
            var orders = TitanPosPlugin.OrderCounter.GetData().orders ?? new List<TitanPosOrder>();
            int qty = orders.Count;
            decimal sum = orders.Sum(x => x.ResultSum);
            // Example: A is closed with no storno id (100), B is closed with a storno id (50), C
            // is deleted (30), and D is new with DiscountSum 10 and ResultSum 40. This gives qty 4
            // with sum 220, ret 1 with 100, disc 2 with 60, del 1 with 30 and act 1 with 40.
            int qtyret = orders.Where(x => x.Status == OrderStatus.Closed && !x.StornedOrderId.HasValue).Count();
            decimal sumret = orders.Where(x => x.Status == OrderStatus.Closed && !x.StornedOrderId.HasValue).Sum(x => x.ResultSum);
            int qtydisc = orders.Where(x => x.Status == OrderStatus.Closed && x.StornedOrderId.HasValue).Count();
            decimal sumdisc = orders.Where(x => x.Status == OrderStatus.Closed && x.StornedOrderId.HasValue).Sum(x => x.ResultSum);
            // Orders with a positive DiscountSum are added on top of the storned ones. An order in
            // both groups is counted twice, once with its ResultSum and once with its DiscountSum.
            qtydisc += orders.Where(x => x.DiscountSum > 0).Count();
            sumdisc += orders.Where(x => x.DiscountSum > 0).Sum(x => x.DiscountSum);
            int qtydel = orders.Where(x => x.Status == OrderStatus.Deleted).Count();
            decimal sumdel = orders.Where(x => x.Status == OrderStatus.Deleted).Sum(x => x.ResultSum);
            int qtyact = orders.Where(x => x.Status == OrderStatus.New || x.Status == OrderStatus.Bill).Count();
            decimal sumact = orders.Where(x => x.Status == OrderStatus.New || x.Status == OrderStatus.Bill).Sum(x => x.ResultSum);
            // The statistics are sent before CloseSession, so they go with the shift being closed.
            TitanPosApi.SetOrders(qty, sum, qtyret, sumret, qtydisc, sumdisc, qtydel, sumdel, qtyact, sumact);
            // userId is saved before the error check, so the user is persisted even when closing
            // fails.
            Report report = TitanPosApi.CloseSession(user.Name, out var error);
            Properties.Settings.Default.userId = user.Id;
            Properties.Settings.Default.Save();
            CheckError(error);
            // Emptied only once the shift is closed, so a retried Z report sends the same statistics.
            TitanPosPlugin.OrderCounter.RemoveAllData();
            TitanPosPlugin.OrderCounter.Save();

            // The totals come from the report that CloseSession returns, not from a fresh X
            // report.
            return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial, report.DocNumber, null, null);
        }

        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            // Always reports session status 1, whatever the device or shift state.
            return new CashRegisterStatus { SessionStatus = 1 };
        }

        public CashRegisterResult DoXReport(XReportTask task, IUser user, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.Info("DoXReport");
                // Prints the X report. Any failure is logged and answered with an all-null result
                // instead of being thrown. A CheckError failure has still marked the device broken
                // by then.
                Report report = TitanPosApi.XReportPrint(out var error);
                CheckError(error);
                var result = new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial, report.DocNumber, null, null);
                PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(result));

                return result;
            }
            catch(Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Drawer cash is the sum of auxiliary totals with TypeFlag 1, plus deposits, minus
        /// withdrawals and issued cash. Example: cash totals 1000, deposit 200, withdrawal 50 and
        /// issuing 100 give 1050. Without counters the result is 0.
        /// </summary>
        public decimal GetCashSum(Report report, decimal prepayment = 0)
        {
            if (report.CurrCounters == null)
            {
                return 0;
            }

            return report.CurrCounters.SelectMany(x => x.AuxTotals).Where(a => a.TypeFlag == 1).Sum(a => a.Sum) + report.CurrCounters.Sum(x => x.DepositSum) - report.CurrCounters.Sum(x => x.WithdrawSum) - report.CurrCounters.Sum(x => x.IssuingCashSum);
        }

        /// <summary>
        /// Income is the sum of auxiliary totals of every type, plus deposits, minus withdrawals.
        /// Issued cash is not subtracted. Example: cash 1000, card 500, deposit 200 and withdrawal
        /// 50 give 1650.
        /// </summary>
        public decimal GetIncomeSum(Report report, decimal prepayment = 0)
        {
            if (report.CurrCounters == null)
            {
                return 0;
            }

            return report.CurrCounters.SelectMany(x => x.AuxTotals).Sum(a => a.Sum) + report.CurrCounters.Sum(x => x.DepositSum) - report.CurrCounters.Sum(x => x.WithdrawSum);
        }

        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("Pay In: '{0} ({1})'", task.Sum, cashier?.Name);
            // A ShiftClosedError answer from the pay-in or from the following X report returns an
            // all-null result instead of throwing.
            TitanPosApi.PayIn(task.Sum, cashier.Name, out var error, out string desc);
            if (desc == ResponseCodes.ShiftClosedError)
            {
                return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
            }
            CheckError(error);

            Report report = TitanPosApi.XReport(out error, out desc);
            if (desc == ResponseCodes.ShiftClosedError)
            {
                return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
            }
            CheckError(error);
            return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial, report.DocNumber, null, null);
        }

        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.InfoFormat("DoPayOut: '{0} ({1})'", task.Sum, cashier?.Name);
            // Unlike DoPayIn, no ShiftClosedError case is handled, so every error goes through
            // CheckError and marks the device broken.
            TitanPosApi.PayOut(task.Sum, cashier.Name, out var error);
            CheckError(error);

            Report report = TitanPosApi.XReport(out error, out string desc);
            CheckError(error);

            return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial, report.DocNumber, null, null); ;
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            // Only logs. Nothing is sent to the register.
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayIdle.", DeviceName, deviceId);
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. CustomerDisplayText.", DeviceName, deviceId);
        }

        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            // Метод синхронный, поэтому бросать токен отмены нет никакой возможности
            TitanPosConfiguration.CashRegisterDriverParameters.TryGetValue("IsCancellationSupported".ToUpper(), out String isCancellationSupported);
            // Configuration keys are looked up upper-cased. ZeroCashOnClose passes true as its
            // fallback argument.
            bool IsCancellationSupportedParsed = isCancellationSupported.ToBoolOrDefault();
            TitanPosConfiguration.CashRegisterDriverParameters.TryGetValue("ZeroCashOnClose".ToUpper(), out string zeroCashOnClose);
            bool ZeroCashOnCloseParsed = zeroCashOnClose.ToBoolOrDefault(true);
            TitanPosConfiguration.CashRegisterDriverParameters.TryGetValue("Font0Width".ToUpper(), out string font0width);
            // Font0Width falls back to 38 when the key is missing or not an integer. Font1Width
            // and Font2Width are fixed below.
            int font0widthparsed = 38;
            if (int.TryParse(font0width, out int num)) font0widthparsed = num;

            // The register is declared text-only: no barcodes, logos, QR codes or font sizes. Bill
            // tasks are accepted.
            return new CashRegisterDriverParameters
            {
                IsCancellationSupported = IsCancellationSupportedParsed,
                ZeroCashOnClose = ZeroCashOnCloseParsed,
                IsBillTaskSupported = true,
                PrintNonFiscalPrepayCheque = false,
                CanPrintText = true,
                CanPrintBarcode = false,
                CanPrintLogo = false,
                CanPrintQRCode = false,
                CanUseFontSizes = false,
                Font0Width = font0widthparsed,
                Font1Width = 38,
                Font2Width = 22
            };
        }

        public void OpenDrawer(IUser user, IViewManager viewManager)
        {
        }

        /// <summary>
        /// The drawer is never reported as open, and OpenDrawer above does nothing.
        /// </summary>
        public bool IsDrawerOpened()
        {
            return false;
        }

        public QueryInfoResult GetQueryInfo()
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. Get query info.", DeviceName, deviceId);
            // No commands are supported.
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public DirectIoResult DirectIo(DirectIoTask task, IUser user, IViewManager vm)
        {
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. DirectIo.", DeviceName, deviceId);
            // DirectIo returns null for every task.
            return null;
        }

        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService os)
        {
            try
            {
                // TryGetOrderById may return null. GetSaleRequest accepts a null order.
                var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(chequeTask));

                string error = null;

                if (chequeTask.IsCancellation || chequeTask.IsRefund)
                {
                    // Only the order of the most recent sale, as stored by the sale branch below,
                    // is voided as a whole by its document number. Any other order is refunded
                    // line by line.
                    var isCancellation = chequeTask.OrderId == Properties.Settings.Default.last_cheque;

                    var chequeToRefund = TitanPosPlugin.OrderData.GetData(chequeTask.OrderId);
                    Deposit deposit = null;
                    if (isCancellation is false)
                    {
                        // Each sale line is sent as a separate refund, and deposit keeps the last
                        // answer. Each error is checked right away, so a failure stops the
                        // remaining lines.
                        foreach (RefundData refundRequest in GetRefundRequests(chequeTask))
                        {
                            deposit = TitanPosApi.Refund(refundRequest.money_back, out error);
                            CheckErrorPayment(error);
                        }
                    }
                    else
                    {
                        // The error from the cancellation is checked on the next line.
                        deposit = TitanPosApi.Cancellation(Properties.Settings.Default.last_cheque_number, out error);
                    }
                    CheckErrorPayment(error);

                    // Plugin counters are reduced by the cash part and by the full amount, cash
                    // plus cards.
                    TitanPosPlugin.ChangeCounter(-chequeTask.CashPayment,
                        -(chequeTask.CashPayment + chequeTask.CardPayments.Sum(a => a.Sum))
                        );

                    // The last cheque is cleared, so a later refund of the same order goes line by
                    // line.
                    Properties.Settings.Default.last_cheque = Guid.Empty;
                    Properties.Settings.Default.last_cheque_number = 0;
                    Properties.Settings.Default.Save();

                    // A fresh X report supplies the totals. The document number and position come
                    // from the last refund or cancellation answer.
                    Report report = TitanPosApi.XReport(out error, out string desc);
                    CheckErrorPayment(error);
                    return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial, deposit.Number, deposit.Number, null, deposit.Position);
                }
                else if (chequeTask.IsRefund is false && chequeTask.IsCancellation is false)
                {
                    // Amount moved out through IssuingCash. It is passed to the first
                    // GetSaleRequest call.
                    decimal IssuingCash = 0;
                    Deposit deposit = null;

                    // A sale line whose code equals the configured cash service article is sent as
                    // an IssuingCash operation instead of an item. It is then removed from Sales,
                    // so it is not sold.
                    if (String.IsNullOrEmpty(Properties.Settings.Default.cash_service_article) is false && 
                        chequeTask.Sales.Any(x => x.Code == Properties.Settings.Default.cash_service_article))
                    {
                        PluginContext.Log.Info("Issuing Cash");
                        var issuingCash = chequeTask.Sales.FirstOrDefault(x => x.Code == Properties.Settings.Default.cash_service_article);
                        IssuingCash = issuingCash?.Sum ?? 0;
                        deposit = TitanPosApi.IssuingCash(issuingCash.Sum.GetValueOrDefault(), out error);
                        CheckErrorPayment(error);
                        chequeTask.Sales.Remove(issuingCash);
                    }

                    // When the cash service line was the only sale, no Sale is sent and deposit
                    // holds the IssuingCash answer.
                    if (chequeTask.Sales.Count > 0)
                    {
                        GetSaleRequest(chequeTask, IssuingCash, order);
                        // The third argument marks the sale as a prepayment whenever the task
                        // carries prepayment ids.
                        deposit = TitanPosApi.Sale(GetSaleRequest(chequeTask, 0, order), chequeTask.OrderId, chequeTask.PrepaymentIds.Count > 0, out error,chequeTask.OfdEmail, chequeTask.TextAfterCheque?.ToString(), chequeTask.IsOfdElectronicChequeOnly);
                        CheckErrorPayment(error);
                    }

                    // Counters grow by the cash part and by the total of cash plus card payments.
                    TitanPosPlugin.ChangeCounter(chequeTask.CashPayment, chequeTask.CashPayment +
                        chequeTask.CardPayments.Sum(a => a.Sum));

                    // Links the order to its document number in plugin storage, keyed by order id.
                    TitanPosPlugin.OrderData.AddData(new StorageData() { orderId = chequeTask.OrderId, number = deposit.Number });

                    Report report = TitanPosApi.XReport(out error, out string desc);
                    CheckErrorPayment(error);

                    // Remembering this order and its number lets an immediate refund of it go out
                    // as a cancellation.
                    Properties.Settings.Default.last_cheque = chequeTask.OrderId;
                    Properties.Settings.Default.last_cheque_number = deposit.Number;
                    Properties.Settings.Default.Save();

                    return new CashRegisterResult(GetCashSum(report), GetIncomeSum(report), shift_number, serial, deposit?.Number, deposit?.Number, null, deposit?.Position);
                }
                PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(chequeTask));
                throw new Exception("Неизвестная операция");
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the front sees the failed operation.
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
        }

        private Sale GetSaleRequest(ChequeTask chequeTask, decimal cash_sum = 0, IOrder order = null)
        {
            Sale sale = new Sale();
            if (Properties.Settings.Default.printCheckTableInfo)
            {
                try
                {
                    // Seats are the last word of each distinct guest name, so "Guest 1", "Guest
                    // 2", "Guest 1" give "1, 2". With no sales, Aggregate throws, the error is
                    // logged and Header stays unset.
                    sale.Header = $"\r\nСчёт №{chequeTask.OrderNumber} Столик №{chequeTask.TableNumber} Место №{String.Join(", ", chequeTask.Sales.Select(x => (x.GuestName ?? "")).Distinct().Select(x => x.Split(' ').Last()).Aggregate((a, b) => a + ", " + b))}";
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }
            }

            // GetPayments takes cash_sum out of the card payments first.
            sale.Lines = GetItems(chequeTask);
            sale.Payments = GetPayments(chequeTask, cash_sum);

            decimal prepay = 0;

            if (order != null && order.WasPrepaid && chequeTask.PrepaymentSum == 0) //Пробитие предоплаты
            {
                PluginContext.Log.Info("order != null && order.WasPrepaid && chequeTask.PrepaymentSum == 0");

                PluginContext.Log.Info("Order is " + Newtonsoft.Json.JsonConvert.SerializeObject(order, 
                    new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore }));
            }

            // The cheque discount is the sum of the line discounts that GetItem computed.
            sale.DiscountSum = sale.Lines.Sum(a => a.DiscountSum);
            sale.Refund = chequeTask.IsRefund;
            // The chained assignment also writes the reduced total back into chequeTask.ResultSum.
            // Example: ResultSum 1000 with cash_sum 200 leaves 800 in both.
            sale.TotalSum = chequeTask.ResultSum = chequeTask.ResultSum - (cash_sum + prepay);

            return sale;
        }

        /// <summary>
        /// Builds one refund request per sale line. Every line except the last gets payments in
        /// proportion to its sum, and the last gets whatever remains, so the parts add up to the
        /// cheque payments exactly.
        /// </summary>
        private List<RefundData> GetRefundRequests(ChequeTask chequeTask)
        {
            List<RefundData> refundData = new List<RefundData>();
            List<Payment> payments = GetPayments(chequeTask, 0);
            foreach (var item in chequeTask.Sales.Take(chequeTask.Sales.Count - 1))
            {
                refundData.Add(GetRefundRequest(chequeTask, item, payments));
            }
            for (int i = 0; i < payments.Count; i++)
            {
                // Index i matches across lists because the proportional GetPayments returns one
                // entry per input payment, in the same order.
                payments[i].Sum -= refundData.Sum(a => a.money_back.Payments[i].Sum);
            }

            refundData.Add(GetRefundRequest(chequeTask, chequeTask.Sales.LastOrDefault(), payments, true));
            PluginContext.Log.Info("Refund requests: " + Newtonsoft.Json.JsonConvert.SerializeObject(refundData));
            return refundData;
        }

        private RefundData GetRefundRequest(ChequeTask chequeTask, ChequeSale sale, List<Payment> payments, bool last = false)
        {
            RefundData refundData = new RefundData();
            refundData.money_back = new Sale();

            // The line is marked as prepayment whenever the cheque carries a prepayment sum.
            refundData.money_back.Lines = new List<Item> { GetItem(sale, chequeTask.PrepaymentSum > 0) };
            // The last request receives the remaining payments list itself, not a copy.
            refundData.money_back.Payments =
                 last ? payments : GetPayments(payments, chequeTask.ResultSum, sale.Sum.GetValueOrDefault());
            // Refund lines go out at the net price. Example: total 180 for quantity 2 gives price
            // 90. A zero quantity throws DivideByZeroException.
            refundData.money_back.Lines.ForEach(x =>
            {
                x.DiscountSum = 0;
                x.Price = x.TotalSum / x.Quantity;
            });
            refundData.money_back.Refund = true;
            refundData.money_back.TotalSum = sale.Sum.GetValueOrDefault();
            refundData.money_back.Header = chequeTask.TextBeforeCheque?.ToString();
            refundData.money_back.Footer = chequeTask.TextAfterCheque?.ToString();

            return refundData;
        }

        /// <summary>
        /// Splits payments in proportion sum/full, rounding each share to two decimals. A zero full
        /// throws DivideByZeroException.
        /// </summary>
        private List<Payment> GetPayments(List<Payment> payments, decimal full, decimal sum)
        {
            List<Payment> newPayments = new List<Payment>();

            decimal rest_sum = sum;

            PluginContext.Log.Info("Rest_sum: " + rest_sum.ToString());
            foreach (Payment payment in payments)
            {
                // Example: three payments of 10, full 30 and sum 10 give 3.33 each. The remainder
                // 0.01 goes to the last payment, which becomes 3.34.
                decimal calculeted_sum = Math.Round(payment.Sum * sum / full, 2);
                PluginContext.Log.Info("Rest_sum: " + rest_sum.ToString());
                rest_sum -= calculeted_sum;
                newPayments.Add(new Payment() { Sum = calculeted_sum, TypeFlag = payment.TypeFlag, Description = payment.Description });
            }

            PluginContext.Log.Info("Rest_sum: " + rest_sum.ToString());

            // The rounding remainder is added to the last payment only, so that one payment can
            // differ from its exact proportion by a cent or more. With no payments there is none
            // to take it.
            if (rest_sum != 0 && newPayments.Count > 0)
            {
                PluginContext.Log.Info("Payment was: " + newPayments.LastOrDefault().Sum.ToString());
                newPayments.LastOrDefault().Sum += rest_sum;
                PluginContext.Log.Info("Payment after: " + newPayments.LastOrDefault().Sum.ToString());
            }
            return newPayments;
        }

        /// <summary>
        /// Builds the payment list for a cheque. A ResultSum of 0 returns an empty list.
        /// </summary>
        private List<Payment> GetPayments(ChequeTask chequeTask, decimal sum = 0)
        {
            List<Payment> payments = new List<Payment>();

            if (chequeTask.ResultSum == 0)
            {
                return payments;
            }
            // sum is taken from the card payments in their order and changes the task's own card
            // payment sums. Example: cards 300 and 500 with sum 400 leave 0, which is dropped, and
            // 400.
            decimal rest_sum = sum;
            foreach (var item in chequeTask.CardPayments)
            {
                decimal min = Math.Min(item.Sum, rest_sum);
                item.Sum -= min;
                rest_sum -= min;
                // Without a register id the payment gets TypeFlag 2. Otherwise the lower-cased id
                // is mapped by GetPaymentType.
                if (item.Sum > 0)
                    payments.Add(new Payment() { TypeFlag =
                        String.IsNullOrEmpty(item.PaymentRegisterId?.ToLower()) ? 2 : GetPaymentType(item.PaymentRegisterId?.ToLower()),
                        Sum = item.Sum, Description = GetName(item) });
            }
            // Cash always gets TypeFlag 1, the same flag GetCashSum counts as drawer cash.
            if (chequeTask.CashPayment > 0)
                payments.Add(new Payment() { TypeFlag = 1, Sum = chequeTask.CashPayment });

            // On a sale, the prepayment goes in as one TypeFlag 3 payment under the configured
            // prepayment name.
            if (chequeTask.PrepaymentSum > 0 && chequeTask.IsRefund is false && chequeTask.IsCancellation is false)
            {
                payments.Add(new Payment() { TypeFlag = 3, Sum = chequeTask.PrepaymentSum, Description = TitanPosApi.prepaymentName });
            }
            if (chequeTask.PrepaymentSum > 0)
            {
                // On a refund or cancellation, the prepayment is rebuilt from the order's prepay
                // payments: cash as flag 1, anything else as flag 2 with the payment type's name.
                if (chequeTask.IsRefund || chequeTask.IsCancellation)
                {
                    var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                    var prepayments = order?.Payments.Where(a => a.IsPrepay);
                    // When the order is not found, the whole prepayment is returned as a single
                    // cash payment.
                    if (prepayments == null)
                    {
                        payments.Add(new Payment() { TypeFlag = 1, Sum = chequeTask.PrepaymentSum });
                    }
                    else
                    {
                        foreach (var item in prepayments)
                        {
                            payments.Add(new Payment() { TypeFlag = item.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Cash ? 1 : 2, 
                                Sum = item.Sum, Description = item.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Cash ? null : item.Type.Name });
                        }
                    }
                }
            }
            return payments;
        }

        /// <summary>
        /// Ids arrive lower-cased. Any unknown id maps to 3, the flag also used for prepayments.
        /// </summary>
        private int GetPaymentType(string type)
        {
            switch (type)
            {
                case "cashless": return 2;
                case "cash": return 1;
                default: return 3;
            }
        }

        private string GetName(ChequePayment card_payment)
        {
            return card_payment.Name;
        }

        /// <summary>
        /// Every line is marked as prepayment only when the task has prepayment ids and exactly one
        /// sale line.
        /// </summary>
        public static List<Item> GetItems(ChequeTask chequeTask)
        {
            List<Item> items = new List<Item>();

            foreach (var item in chequeTask.Sales)
            {
                items.Add(GetItem(item, chequeTask.PrepaymentIds.Count > 0 && chequeTask.Sales.Count == 1));
            }

            return items;
        }

        public static Item GetItem(ChequeSale item, bool prepay)
        {
            PluginContext.Log.Info("Get item: " + Newtonsoft.Json.JsonConvert.SerializeObject(item));
            int codeType = 0;
            // A non-numeric item code becomes 0.
            if (!long.TryParse(item.Code, out long code))
            {
                code = 0;
            }
            // The first GTIN digit becomes the code type and the rest the code. Example: "10012"
            // gives type 1 and barcode "12", because parsing drops leading zeros. A non-digit GTIN
            // throws FormatException.
            if (String.IsNullOrEmpty(item.GtinCode) is false)
            {
                codeType = int.Parse(item.GtinCode.Substring(0, 1));
                code = long.Parse(item.GtinCode.Substring(1));
            }
            // The prepayment mark overrides any code type derived above.
            if (prepay)
            {
                codeType = 4;
            }
            Item dev_item = new Item
            {
                Goods = new Code
                {
                    CodeType = codeType,
                    Barcode = code.ToString(),
                    Name = item.Name
                },
                DiscountSum = item.DiscountSum.GetValueOrDefault() - item.IncreaseSum.GetValueOrDefault(),
                Price = item.Price.GetValueOrDefault(),
                Quantity = item.Amount.GetValueOrDefault(),
                Tax = String.IsNullOrEmpty(item.TaxId) ? null : item.TaxId,
                TotalSum = item.Sum.GetValueOrDefault(),
            };

            // When the surcharge exceeds the discount, the difference per unit is moved into the
            // price. Example: price 100, quantity 2 with discount −20 becomes price 110 with
            // discount 0.
            if (dev_item.DiscountSum < 0)
            {
                // A zero quantity throws DivideByZeroException here.
                dev_item.Price = dev_item.Price - dev_item.DiscountSum / dev_item.Quantity;
                dev_item.DiscountSum = 0;
            }

            // The marking code is sent Base64-encoded from its UTF-8 bytes.
            dev_item.MarkSI = item.CommodityMark == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(item.CommodityMark));
            if(!String.IsNullOrEmpty(item.CommodityMark))
            {
                // The barcode becomes characters 2 to 15 of the mark. A mark shorter than 16
                // characters throws ArgumentOutOfRangeException.
                dev_item.Goods.Barcode = item.CommodityMark.Substring(2, 14);
            }
            PluginContext.Log.Info($"Diff: {dev_item.Price * dev_item.Quantity - dev_item.TotalSum}");
            // The final discount is recomputed from price, quantity and total, replacing the
            // earlier value. Example: price 100, quantity 2 and total 180 give 20. It is negative
            // when the total exceeds price times quantity.
            dev_item.DiscountSum = Math.Round(dev_item.Price * dev_item.Quantity - dev_item.TotalSum, 2);

            return dev_item;
        }

        public CashRegisterResult PrintText(PrintTextTask task, IUser user, IViewManager v)
        {
            PluginContext.Log.Info("Print text: " + task.Document?.ToString());
            // Only the <f0/> and <pagecut/> tags are removed. Any other markup is printed as it
            // stands.
            TitanPosApi.PrintText(task.Document.ToString().Replace("<f0/>", "").Replace("<pagecut/>", ""));
            return GetCashRegisterData();
        }


        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            // Only logs and returns the current totals. Nothing is printed for a bill.
            PluginContext.Log.InfoFormat("Device: '{0} ({1})'. BillCheque.", DeviceName, deviceId);
            return GetCashRegisterData();
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            // Returns an empty result without checking the marking code.
            return new CheckFfd12MarkingResult();
        }

        #endregion
    }
}
