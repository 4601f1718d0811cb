/*
 * Wraps the fiscal cash register service's JSON-over-HTTP methods as static calls, and turns
 * printable XML documents into text with printer macros. Every request goes through Send, which
 * posts the serialized Message to Server plus a method name under one lock, logs both sides and
 * saves any TitanKey from the reply as the stored session key, so the next request carries the
 * newest key. Callers then pass the reply to CheckError to read its Error text and Status code.
 * Sales, cancellations and cash in/out operations first ask the service to check its certificate;
 * refunds do not. PrintDocument splits an XML document into pages, sends each page as text and
 * opens the cash drawer when the document asks for it.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Resto.Front.Api.TitanPosPlugin
{
    public static class TitanPosApi
    {
        /// <summary>
        /// Printer macros put in front of a line's text to print it in double height, or in double
        /// width and height.
        /// </summary>
        private const string DoubleHeightAttribute = "[@AT=h=AT@]";
        private const string DoubleWidthHeightAttribute = "[@AT=wh=AT@]";

        /// <summary>
        /// Barcode type numbers written into the barcode macro: EAN-13 for "barcode" elements and
        /// QR for "qrcode" elements.
        /// </summary>
        private const int Ean13BarcodeType = 1;
        private const int QrCodeBarcodeType = 4;

        public static string printercp866 { get; set; }
        public static string Server { get; set; }
        public static string Token { get; set; }

        public static string Pin { get; set; }
        public static string SID { get; set; }
        public static string vendorId { get; set; }
        public static string productId { get; set; }
        public static string spoolName { get; set; }
        public static string tradeName { get; set; }
        public static string printerFeed { get; set; }
        /// <summary>
        /// When this setting is null, SetOrders sends Enabled as false.
        /// </summary>
        public static DeviceBooleanSetting setOrders { get; set; }

        /// <summary>
        /// Uses the stored session key if there is one and the initial key otherwise. A reply with
        /// status "1" is not treated as an error. On success, any key returned is kept in SID and
        /// in the saved session, and the settings are always saved.
        /// </summary>
        public static void Init(out string error)
        {
            var init = Send<Message>("init", new Message { TitanKey = Properties.Settings.Default.session ?? Properties.Settings.Default.init_session_key }, out error);

            if (!string.IsNullOrEmpty(error))
                return;

            error = CheckError(init, out string status);

            if (status == ResponseCodes.InitSuccess) error = null;

            if (!string.IsNullOrEmpty(error))
                return;

            if (!string.IsNullOrEmpty(init.TitanKey))
            {
                SID = init.TitanKey;
                Properties.Settings.Default.session = SID;
            }

            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Opens a cashier session with the configured Pin and the cashier's name. Status "4" is
        /// logged as an already open session and its error is cleared, so the caller can carry on
        /// as if the call succeeded. error_code is null only when the transport itself failed.
        /// </summary>
        public static void OpenSession(string cashierName, out string error, out string error_code)
        {
            var open = Send<Message>("open", new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("Pin", Pin, "Cashier", cashierName) }, out error);

            if (!string.IsNullOrEmpty(error))
            {
                error_code = null;
                return;
            }
            error = CheckError(open, out error_code);

            if (error_code == ResponseCodes.SessionAlreadyOpen)
            {
                PluginContext.Log.Info("Сеанс уже открыт");
                error = null;
            }
        }
        public static void OpenShift(out string error, out string error_code)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session };
            var open = Send<Message>("openShift", request, out error);

            if (!string.IsNullOrEmpty(error))
            {
                error_code = null;
                return;
            }
            error = CheckError(open, out error_code);
        }
        /// <summary>
        /// Asks the service to print a copy of the Z report with the given number.
        /// </summary>
        internal static void PrintZCopy(int value, out string error)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("Number", value) };
            var print = Send<Message>("printCopyZ", request, out error);

            if (!string.IsNullOrEmpty(error))
                return;

            error = CheckError(print, out _);
        }
        /// <summary>
        /// Builds a dictionary from alternating key/value arguments, e.g. ("Pin", "1234",
        /// "Cashier", "Anna") gives {Pin: "1234", Cashier: "Anna"}. An odd argument count throws
        /// IndexOutOfRangeException on the last key, and a repeated key throws from Dictionary.Add.
        /// </summary>
        private static IDictionary<string, object> GetAdditionalData(params object[] data)
        {
            var dictionary = new Dictionary<string, object>();
            for (var i = 0; i < data.Length; i += 2)
                dictionary.Add(data[i].ToString(), data[i + 1]);

            return dictionary;
        }
        /// <summary>
        /// Returns the device state, or null on either a transport error or an error reported by
        /// the service, so the caller can't tell which of the two happened.
        /// </summary>
        public static StateSKO GetState()
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session };
            var state = Send<StateSKO>("info", request, out string error);
            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(state, out _);
            if (!string.IsNullOrEmpty(error))
                return null;

            return state;
        }

        /// <summary>
        /// Fetches a stored receipt by number without printing it. A null number is still added to
        /// the data, but Send's null-ignoring setting applies to object properties and not to
        /// dictionary values.
        /// </summary>
        internal static Sale GetReceipt(int? check_number)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("ChequeNumber", check_number) };
            var receipt = Send<Sale>("getDocument", request, out string error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(receipt, out _);

            if (!string.IsNullOrEmpty(error))
                return null;

            return receipt;
        }
        /// <summary>
        /// Same request as GetReceipt, but sent to the printCopy method so the service prints the
        /// receipt again.
        /// </summary>
        public static Sale PrintCopy(int? check_number)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("ChequeNumber", check_number) };
            var print = Send<Sale>("printCopy", request, out string error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(print, out _);

            if (!string.IsNullOrEmpty(error))
                return null;

            return print;
        }
        /// <summary>
        /// Reports the till's order counters to the service. Any error is only computed here and is
        /// not passed back to the caller.
        /// </summary>
        internal static void SetOrders(int orders_count, decimal orders_sum, int orders_cancel_count, decimal orders_cancel_sum, int orders_correction_count, decimal orders_correction_sum, int orders_closed_count, decimal orders_closed_sum, int orders_moved_count, decimal orders_moved_sum)
        {
            var request = new Message
            {
                TitanKey = Properties.Settings.Default.session,
                AdditionalData = GetAdditionalData(
                    "Enabled", setOrders?.Value ?? false,
                    "OrdersCount", orders_count,
                    "OrdersSum", orders_sum,
                    "OrdersCancelCount", orders_cancel_count,
                    "OrdersCancelSum", orders_cancel_sum,
                    "OrdersClosedCount", orders_closed_count,
                    "OrdersClosedSum", orders_closed_sum,
                    "OrdersCorrectionCount", orders_correction_count,
                    "OrdersCorrectionSum", orders_correction_sum,
                    "OrdersMovedCount", orders_moved_count,
                    "OrdersMovedSum", orders_moved_sum)
            };
            var setorders = Send<Deposit>("setOrders", request, out string error);

            if (!string.IsNullOrEmpty(error))
                return;

            error = CheckError(setorders, out _);
        }
        /// <summary>
        /// Returns the reply's Error text, which is null or empty on success. It gives a fixed
        /// error text when there was no reply at all, and then error_code is null too.
        /// </summary>
        private static string CheckError(Message message, out string error_code)
        {
            error_code = message?.Status.ToString();

            if (message == null)
                return "Неизвестная ошибка";

            return message.Error;
        }
        /// <summary>
        /// Request counter used only to pair request and response log lines. It grows only after a
        /// response body has been read.
        /// </summary>
        private static int id { get; set; }
        private static readonly object lock_obj = new object();
        /// <summary>
        /// Posts the request and deserializes the reply as T. The lock serializes all calls, so the
        /// counter and the saved session key are never updated by two requests at once. error is
        /// set only for failures with no readable body; service errors come back inside the
        /// returned message.
        /// </summary>
        private static T Send<T>(string path, Message request, out string error) where T : Message
        {
            lock (lock_obj)
            {
                try
                {
                    // Null properties are left out of the JSON, so optional fields such as
                    // AdditionalData are not sent as null.
                    var data_out = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    PluginContext.Log.Info("Request " + id + " - " + path + "\r\n" + data_out);

                    string data_in;

                    using (var client = new MyWebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add("Content-type:application/json");
                        data_in = client.UploadString(Server + "/" + path, data_out);
                    }

                    PluginContext.Log.Info("Response " + id++ + " - " + data_in);

                    error = null;

                    var response = JsonConvert.DeserializeObject<T>(data_in);

                    // Any non-empty TitanKey replaces the saved session, so the next call from any
                    // method uses it. The settings are saved even when no key came back.
                    PluginContext.Log.Info("We have new TitanKey: " + !string.IsNullOrEmpty(response.TitanKey));

                    if (!string.IsNullOrEmpty(response.TitanKey))
                        Properties.Settings.Default.session = response.TitanKey;

                    Properties.Settings.Default.Save();

                    return response;
                }
                catch (WebException ex)
                {
                    // An HTTP error status that still carries a body is treated as an ordinary
                    // reply. The body is deserialized with error left null, so the caller reads
                    // the service's own Error through CheckError. Keys in such bodies are not
                    // saved.
                    using (var response = ex.Response)
                    {
                        var data = response?.GetResponseStream();

                        if (data != null)
                        {
                            string text;

                            using (var reader = new StreamReader(data))
                            {
                                text = reader.ReadToEnd();
                            }

                            PluginContext.Log.Info(text);

                            error = null;

                            return JsonConvert.DeserializeObject<T>(text);
                        }
                    }

                    // Reached when there is no response or no body. error becomes the exception
                    // message and null is returned.
                    PluginContext.Log.Error(ex.ToString());

                    error = ex.Message;
                    return default(T);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());

                    error = ex.Message;
                    return default(T);
                }
            }
        }

        public static void ClearSession(string session)
        {
        }

        /// <summary>
        /// In rest mode nothing is sent, so refund_response stays null and CheckError turns it into
        /// the fixed error text, which makes the method return null with that error. Otherwise the
        /// receipt is sent to the same "check" method that Sale uses.
        /// </summary>
        internal static Deposit Refund(Sale request, out string error)
        {
            PluginContext.Log.Info("Rest mode: " + Properties.Settings.Default.rest.ToString());

            request.Lines = CombineItems(request.Lines);

            Deposit refund_response;
            if (Properties.Settings.Default.rest)
            {
                refund_response = null;
            }
            else
            {
                request.TitanKey = Properties.Settings.Default.session;
                refund_response = Send<Deposit>("check", request, out error);
            }

            error = CheckError(refund_response, out _);

            return string.IsNullOrEmpty(error) ? refund_response : null;
        }
        /// <summary>
        /// Cancels a receipt by number through the rollback method, after a certificate check. It
        /// returns the reply only when neither transport nor service reported an error.
        /// </summary>
        internal static Deposit Cancellation(int value, out string error)
        {
            CheckCertificate(out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("ChequeNumber", value) };
            var rollback = Send<Deposit>("rollback", request, out error);

            if (!string.IsNullOrEmpty(error))
                return null;
            error = CheckError(rollback, out _);
            return string.IsNullOrEmpty(error) ? rollback : null;
        }
        /// <summary>
        /// Gets the X report data with NoPrint set, so the service does not print it. error_code
        /// stays null if the transport failed.
        /// </summary>
        public static Report XReport(out string error, out string error_code)
        {
            error_code = null;
            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("NoPrint", true) };
            var report = Send<Report>("xReport", request, out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(report, out error_code);

            return string.IsNullOrEmpty(error) ? report : null;
        }
        /// <summary>
        /// Same request as XReport with NoPrint false, so the service also prints the report.
        /// </summary>
        public static Report XReportPrint(out string error)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("NoPrint", false) };
            var print = Send<Report>("xReport", request, out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(print, out _);

            return string.IsNullOrEmpty(error) ? print : null;
        }
        /// <summary>
        /// Checks the certificate, then sends the receipt to the "check" method with the current
        /// session key. In rest mode no request is made and the result is null with the fixed error
        /// text, just as in Refund.
        /// </summary>
        public static Deposit Sale(Sale request, Guid orderId, bool prepayment, out string error, string email = null,
            bool isOfdElectronicChequeOnly = false)
        {
            CheckCertificate(out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            PluginContext.Log.Info("Rest mode: " + Properties.Settings.Default.rest.ToString());

            request.Lines = CombineItems(request.Lines);

            Deposit sale_response;
            if (Properties.Settings.Default.rest)
            {
                sale_response = null;
            }
            else
            {
                request.TitanKey = Properties.Settings.Default.session;
                sale_response = Send<Deposit>("check", request, out error);
            }

            error = CheckError(sale_response, out _);

            return string.IsNullOrEmpty(error) ? sale_response : null;
        }

        /// <summary>
        /// Returns the given list as it is, so the lines are sent in their original order and
        /// grouping.
        /// </summary>
        private static List<Item> CombineItems(List<Item> items)
        {
            return items;
        }

        /// <summary>
        /// Closes the shift on the service and returns its report, or null if either the transport
        /// or the service reported an error.
        /// </summary>
        public static Report CloseSession(string cashier, out string error)
        {
            var message = new Message { TitanKey = Properties.Settings.Default.session };
            var report = Send<Report>("closeShift", message, out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(report, out _);

            if (!string.IsNullOrEmpty(error))
                return null;

            return report;
        }
        /// <summary>
        /// Deposits cash through moneyOrder with IsDeposit true. error_code is null when the
        /// certificate check or the transport failed, and holds the reply status otherwise.
        /// </summary>
        internal static Deposit PayIn(decimal sum, string name, out string error, out string error_code)
        {
            error_code = null;

            CheckCertificate(out error);

            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("TotalSum", sum, "IsDeposit", true) };
            var payin = Send<Deposit>("moneyOrder", request, out error);
            
            if (!string.IsNullOrEmpty(error))
                return null;
                
            error = CheckError(payin, out error_code);

            if (!string.IsNullOrEmpty(error))
                return null;
            
            return payin;
        }

        /// <summary>
        /// Sets error when the call fails, and also when the reply is missing or says the
        /// certificate is not valid; for example, an empty response body deserializes to null and
        /// gets the fixed certificate error text. The callers stop before their own request
        /// whenever error is set.
        /// </summary>
        private static void CheckCertificate(out string error)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session };

            var response = Send<CertificateResponse>("checkCertificate", request, out error);

            if (response == null && !string.IsNullOrEmpty(error))
                return;

            if (response == null || !response.CertificateState)
            {
                error = "Ошибка проверки сертификата ТСОК";
            }
        }

        public static string lineWidth { get; set; }
        public static string prepaymentName { get; set; }

        /// <summary>
        /// Withdraws cash through the same moneyOrder method as PayIn, with IsDeposit false. The
        /// name parameter is not put into the request.
        /// </summary>
        internal static Deposit PayOut(decimal sum, string name, out string error)
        {
            CheckCertificate(out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("TotalSum", sum, "IsDeposit", false) };
            var payout = Send<Deposit>("moneyOrder", request, out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(payout, out _);

            if (!string.IsNullOrEmpty(error))
                return null;

            return payout;
        }

        /// <summary>
        /// Sends a cash issue of the given sum after a certificate check, and returns null on any
        /// error.
        /// </summary>
        public static Deposit IssuingCash(decimal sum, out string error)
        {
            CheckCertificate(out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("TotalSum", sum) };
            var issuing = Send<Deposit>("issuingCash", request, out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            error = CheckError(issuing, out _);

            if (!string.IsNullOrEmpty(error))
                return null;

            return issuing;
        }

        /// <summary>
        /// Each page is printed through its own printText call, in document order. A failed page is
        /// only logged and the rest are still sent. The drawer is opened after printing even when
        /// there was nothing to print.
        /// </summary>
        internal static void PrintDocument(XElement document)
        {
            var documents = GetDocuments(document, false, out var openBox);
            if (documents.Count == 0)
            {
                PluginContext.Log.Warn("Print document: nothing to print");
            }

            foreach (var line in documents)
            {
                PrintText(line);
            }

            if (openBox)
            {
                OpenBox();
            }
        }

        /// <summary>
        /// For fiscal text, pagecut elements are ignored, so GetDocuments returns at most one
        /// document. Its text is returned, or null when it had no visible content.
        /// </summary>
        internal static string GetChequeText(XElement document)
        {
            return GetDocuments(document, true, out var _).SingleOrDefault();
        }

        /// <summary>
        /// Builds page texts from the XML child elements. A pagecut ends the current page unless
        /// isFiscal is set, and a pulse only sets openBox. Pages whose lines are all blank are
        /// dropped. Example: f0 "A", pagecut, f0 "  " gives one page "A"; the second page has only
        /// whitespace and is discarded. A null document gives an empty list.
        /// </summary>
        internal static List<string> GetDocuments(XElement document, bool isFiscal, out bool openBox)
        {
            List<string> documents = new List<string>();
            List<string> lines = new List<string>();
            bool hasContent = false;
            openBox = false;
            foreach (XElement element in document?.Elements() ?? Enumerable.Empty<XElement>())
            {
                switch (element.Name.LocalName)
                {
                    case "pagecut":
                        if (isFiscal)
                            break;

                        AddDocument(documents, lines, hasContent);
                        hasContent = false;
                        break;
                    case "pulse":
                        openBox = true;
                        break;
                    default:
                        string line = GetDocumentLine(element, out bool lineHasContent);
                        if (line != null)
                        {
                            lines.Add(line);
                            hasContent |= lineHasContent;
                        }
                        break;
                }
            }
            AddDocument(documents, lines, hasContent);
            return documents;
        }

        /// <summary>
        /// Joins the collected lines with "\n" only when the page had visible content, and always
        /// clears the list so the next page starts empty.
        /// </summary>
        private static void AddDocument(List<string> documents, List<string> lines, bool hasContent)
        {
            if (hasContent)
            {
                documents.Add(string.Join("\n", lines));
            }
            lines.Clear();
        }

        /// <summary>
        /// Maps one element to its printed line. Elements it can't map give null and count as no
        /// content, so they neither print nor keep a page alive. Empty barcode or qrcode elements
        /// are skipped with a warning rather than printed as an empty macro.
        /// </summary>
        private static string GetDocumentLine(XElement element, out bool hasContent)
        {
            string value = element.Value;
            hasContent = !string.IsNullOrWhiteSpace(value);

            switch (element.Name.LocalName)
            {
                case "f0":
                    return value;
                case "f1":
                    return DoubleHeightAttribute + value;
                case "f2":
                    return DoubleWidthHeightAttribute + value;
                case "barcode":
                case "qrcode":
                    if (!hasContent)
                    {
                        PluginContext.Log.Warn("Print document: code is empty and skipped: " + element);
                        return null;
                    }
                    return GetBarcodeMacro(value, element.Name.LocalName == "qrcode" ? QrCodeBarcodeType : Ean13BarcodeType);
                default:
                    hasContent = false;
                    PluginContext.Log.Warn("Print document: element is not supported and skipped: " + element);
                    return null;
            }
        }

        private static string GetBarcodeMacro(string code, int type)
        {
            return @"[@BC=" + code + @"," + type + @"=BC@]";
        }

        /// <summary>
        /// Sends one block of text to the printer. Failures are logged, not thrown or returned, so
        /// printing callers can't tell which page failed.
        /// </summary>
        internal static void PrintText(string text)
        {
            var request = new Message { TitanKey = Properties.Settings.Default.session, AdditionalData = GetAdditionalData("Text", text) };
            var printing = Send<Deposit>("printText", request, out string error);

            // CheckError runs only after a transport success, because a transport failure already
            // set error and may have left printing null.
            if (string.IsNullOrEmpty(error))
            {
                error = CheckError(printing, out _);
            }
            
            if (!string.IsNullOrEmpty(error))
            {                
                PluginContext.Log.Error("Print text failed: " + error);
            }
        }

        /// <summary>
        /// Asks the service to open the cash drawer. Like PrintText, it only logs a failure.
        /// </summary>
        internal static void OpenBox()
        {
            Message open = Send<Message>("openBox", new Message() { TitanKey = Properties.Settings.Default.session }, out string error);

            if (string.IsNullOrEmpty(error))
            {
                error = CheckError(open, out _);
            }

            if (!string.IsNullOrEmpty(error))
            {
                PluginContext.Log.Error("Open box failed: " + error);
            }
        }
    }
}
