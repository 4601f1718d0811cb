// Replacement for the TitanPos fiscal register service: a local HTTP server that answers the JSON
// methods the plug-in's TitanPosApi posts to <Server>/<method>, keeping the session key, cashier,
// shift, numbered documents and cash totals from what it is sent. Printing goes to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TitanPosService
{
    public sealed class TitanPosServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly object lockObj = new object();
        private readonly HashSet<string> keys = new HashSet<string>();
        private readonly Dictionary<int, JObject> receipts = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> zReports = new Dictionary<int, JObject>();
        private readonly HashSet<int> rolledBack = new HashSet<int>();
        private string cashier;
        private bool shiftOpened;
        private DateTime? shiftOpenDate;
        private int lastDocNumber, firstShiftDoc, firstSaleNumber, lastSaleNumber, lastRollbackDocNumber;
        private decimal cash;
        private JObject counter;

        /// <summary>Url the plug-in's IpAddressSetting points at, e.g. http://127.0.0.1:1828/tsrv.</summary>
        public string Url { get; }

        /// <summary>Every text the service printed, in order.</summary>
        public List<string> Printed { get; } = new List<string>();

        public TitanPosServer(string url)
        {
            Url = url.TrimEnd('/');
            listener.Prefixes.Add(Url + "/");
            counter = NewCounter();
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                string method = context.Request.Url.AbsolutePath.TrimEnd('/').Split('/').Last();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject reply;
                lock (lockObj)
                {
                    try { reply = Handle(method, JObject.Parse(body)); }
                    catch (Exception ex) { reply = Fail(1, ex.Message); }
                }
                Console.WriteLine($"TitanPos {method}: {body} -> {reply.ToString(Newtonsoft.Json.Formatting.None)}");
                var bytes = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JObject Fail(int status, string error) => new JObject { ["Status"] = status, ["Error"] = error };

        private static JObject Ok(JObject reply = null)
        {
            reply = reply ?? new JObject();
            reply["Status"] = 0;
            return reply;
        }

        private JObject Handle(string method, JObject request)
        {
            string key = (string)request["TitanKey"];
            if (method == "init")
            {
                // Any key, or none, starts a new session; the key handed out here is the one
                // every later call must carry.
                keys.Remove(key ?? "");
                string newKey = Guid.NewGuid().ToString("N");
                keys.Add(newKey);
                return new JObject { ["Status"] = 1, ["TitanKey"] = newKey };
            }
            if (key == null || !keys.Contains(key))
                return Fail(2, "Неверный ключ сессии");

            switch (method)
            {
                case "open":
                    string name = (string)request["Cashier"];
                    if (name == cashier)
                        return Fail(4, "Сеанс кассира уже открыт");
                    cashier = name;
                    return Ok();
                case "checkCertificate":
                    return Ok(new JObject { ["CertificateState"] = true });
                case "info":
                    return Ok(new JObject
                    {
                        ["ShiftOpened"] = shiftOpened,
                        ["Cashier"] = cashier,
                        ["DocsCount"] = receipts.Count,
                        ["TotalSum"] = IncomeOfShift(),
                        ["DocNumber"] = lastDocNumber,
                        ["FirstDocNumber"] = shiftOpened ? firstShiftDoc : 0
                    });
                case "printText":
                    Print((string)request["Text"]);
                    return Ok();
                case "openBox":
                    Print("Денежный ящик открыт");
                    return Ok();
                case "getDocument":
                case "printCopy":
                    int number = (int?)request["ChequeNumber"] ?? 0;
                    if (!receipts.TryGetValue(number, out var receipt))
                        return Fail(13, $"Документ {number} не найден");
                    if (method == "printCopy")
                        Print("КОПИЯ\n" + receipt);
                    return Ok((JObject)receipt.DeepClone());
                case "printCopyZ":
                    int zNumber = (int?)request["Number"] ?? 0;
                    if (!zReports.TryGetValue(zNumber, out var zReport))
                        return Fail(13, $"Z-отчет {zNumber} не найден");
                    Print("КОПИЯ Z-ОТЧЕТА\n" + zReport);
                    return Ok();
                case "openShift":
                    if (cashier == null)
                        return Fail(5, "Сеанс кассира не открыт");
                    // An open shift has to be closed before a new one is opened.
                    if (shiftOpened)
                        return Fail(11, "Смена уже открыта, закройте ее");
                    shiftOpened = true;
                    shiftOpenDate = DateTime.Now;
                    firstShiftDoc = lastDocNumber + 1;
                    firstSaleNumber = lastSaleNumber = 0;
                    counter = NewCounter();
                    return Ok();
            }

            if (!shiftOpened)
                return Fail(11, "AVQFR_SHIFT_IS_CLOSED");

            switch (method)
            {
                case "xReport":
                    var x = BuildReport(false);
                    if (!(bool?)request["NoPrint"] ?? true)
                        Print("X-ОТЧЕТ\n" + x);
                    return Ok(x);
                case "closeShift":
                    var z = BuildReport(true);
                    zReports[(int)z["DocNumber"]] = z;
                    Print("Z-ОТЧЕТ\n" + z);
                    shiftOpened = false;
                    return Ok(z);
                case "setOrders":
                    foreach (var pair in request.Properties().Where(p => p.Name.StartsWith("Orders")))
                        counter[pair.Name] = pair.Value;
                    counter["OrdersEnabled"] = request["Enabled"];
                    return Ok();
                case "moneyOrder":
                    decimal sum = (decimal)request["TotalSum"];
                    bool deposit = (bool)request["IsDeposit"];
                    if (!deposit && sum > cash)
                        return Fail(12, $"Недостаточно наличных: {cash}");
                    cash += deposit ? sum : -sum;
                    Add(deposit ? "Deposit" : "Withdraw", sum);
                    return Ok(Document());
                case "issuingCash":
                    decimal issued = (decimal)request["TotalSum"];
                    if (issued > cash)
                        return Fail(12, $"Недостаточно наличных: {cash}");
                    cash -= issued;
                    Add("IssuingCash", issued);
                    return Ok(Document());
                case "check":
                    return Check(request);
                case "rollback":
                    int rollbackNumber = (int?)request["ChequeNumber"] ?? 0;
                    if (!receipts.TryGetValue(rollbackNumber, out var sale) || rolledBack.Contains(rollbackNumber))
                        return Fail(13, $"Документ {rollbackNumber} не найден");
                    rolledBack.Add(rollbackNumber);
                    Count(sale, -1);
                    Add("Rollback", (decimal)sale["TotalSum"]);
                    var rollback = Document();
                    lastRollbackDocNumber = (int)rollback["Number"];
                    return Ok(rollback);
            }
            return Fail(3, $"Неизвестный метод {method}");
        }

        private JObject Check(JObject request)
        {
            bool refund = (bool?)request["Refund"] ?? false;
            decimal cashPaid = request["Payments"]?.Where(p => (int)p["TypeFlag"] == 1).Sum(p => (decimal)p["Sum"]) ?? 0;
            if (refund && cashPaid > cash)
                return Fail(12, $"Недостаточно наличных: {cash}");

            var reply = Document();
            int number = (int)reply["Number"];
            var receipt = (JObject)request.DeepClone();
            receipt.Remove("TitanKey");
            receipt["Number"] = number.ToString();
            receipts[number] = receipt;
            Count(receipt, refund ? -1 : 1);
            Add(refund ? "MoneyBack" : "Sale", (decimal?)request["TotalSum"] ?? 0);
            if (!refund)
            {
                if (firstSaleNumber == 0) firstSaleNumber = number;
                lastSaleNumber = number;
            }
            Print((refund ? "ЧЕК ВОЗВРАТА\n" : "ЧЕК ПРОДАЖИ\n") + receipt);
            return Ok(reply);
        }

        /// <summary>Adds (sign 1) or takes back (sign -1) a receipt's payments in the totals by type.</summary>
        private void Count(JObject receipt, int sign)
        {
            var totals = (JArray)counter["AuxTotals"];
            foreach (var payment in receipt["Payments"] ?? new JArray())
            {
                int type = (int)payment["TypeFlag"];
                decimal sum = sign * (decimal)payment["Sum"];
                if (type == 1) cash += sum;
                var total = totals.FirstOrDefault(t => (int)t["TypeFlag"] == type);
                if (total == null)
                    totals.Add(new JObject { ["TypeFlag"] = type, ["Description"] = (string)payment["Description"], ["Sum"] = sum });
                else
                    total["Sum"] = (decimal)total["Sum"] + sum;
            }
        }

        private void Add(string kind, decimal sum)
        {
            counter[kind + "Count"] = (int)counter[kind + "Count"] + 1;
            counter[kind + "Sum"] = (decimal)counter[kind + "Sum"] + sum;
        }

        private static JObject NewCounter()
        {
            var result = new JObject { ["Index"] = 1, ["CurrencyName"] = "KZT", ["AuxTotals"] = new JArray() };
            foreach (var kind in new[] { "Sale", "MoneyBack", "Rollback", "Deposit", "Withdraw", "IssuingCash" })
            {
                result[kind + "Count"] = 0;
                result[kind + "Sum"] = 0m;
            }
            return result;
        }

        private decimal IncomeOfShift() => shiftOpened ? ((JArray)counter["AuxTotals"]).Sum(t => (decimal)t["Sum"]) : 0;

        /// <summary>Numbers the next document.</summary>
        private JObject Document()
        {
            lastDocNumber++;
            return new JObject
            {
                ["Number"] = lastDocNumber,
                ["Position"] = $"{lastDocNumber - firstShiftDoc + 1}",
                ["UID"] = Guid.NewGuid().ToString()
            };
        }

        private JObject BuildReport(bool isZReport)
        {
            int docNumber = isZReport ? (int)Document()["Number"] : lastDocNumber;
            return new JObject
            {
                ["Cashier"] = cashier,
                ["DocNumber"] = docNumber,
                ["DocDate"] = DateTime.Now,
                ["IsZReport"] = isZReport,
                ["ShiftOpened"] = !isZReport,
                ["ShiftOpenDate"] = shiftOpenDate,
                ["FirstSaleNumber"] = firstSaleNumber,
                ["LastSaleNumber"] = lastSaleNumber,
                ["LastRollbackDocNumber"] = lastRollbackDocNumber,
                ["SalesCount"] = counter["SaleCount"],
                ["CurrCount"] = 1,
                ["CurrCounters"] = new JArray(counter.DeepClone())
            };
        }

        private void Print(string text)
        {
            Printed.Add(text);
            Console.WriteLine("TitanPos печать:\n" + text);
        }
    }
}
