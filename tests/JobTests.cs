/*
 * Each test drives one shared front host with the plug-in loaded against a local TitanPos
 * replacement server. It presses plug-in menu buttons or calls cash-register methods, then checks
 * the register's state through TitanPosApi.GetState, the texts the server printed and the host's
 * console output. Front's static constructor runs once, the first time a test instance reads
 * Front.Host, and every test then shares its shift, orders, printed list and output. So each test
 * first calls Front.OpenShift and reads only the newest output or printed entries. Dialog answers
 * must be queued in Front.Answers before the button that asks for them is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Host;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.TitanPosPlugin;
using Resto.Front.Api.TitanPosPlugin.Properties;
using TitanPosService;
using Xunit;

namespace TitanPosPlugin.Tests
{
    /// <summary>Answers the host's dialogs with queued lines.</summary>
    public class Answers : TextReader
    {
        public Queue<string> Lines { get; } = new Queue<string>();
        /// <summary>
        /// Once the queue is empty, ReadLine gives null, as a TextReader does at the end of its
        /// input.
        /// </summary>
        public override string ReadLine() => Lines.Count > 0 ? Lines.Dequeue() : null;
    }

    /// <summary>One front host with the plug-in loaded and one TitanPos replacement for all tests.</summary>
    public static class Front
    {
        public static readonly Answers Answers = new Answers();
        public static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Printed and Output only grow during a run, so assertions look at their last entry or at
        /// the text added after a saved length.
        /// </summary>
        public static readonly TitanPosServer Server;
        public static readonly FrontHost Host;

        static Front()
        {
            // Mono's Reset reloads the values saved by an earlier run, so the ones Start reads are blanked.
            Settings.Default.userId = Guid.Empty;
            Settings.Default.session = "";
            Settings.Default.Save();
            // Random.Next excludes its upper bound, so the port falls between 20000 and 39999.
            var url = "http://localhost:" + new Random().Next(20000, 40000) + "/tsrv";
            Server = new TitanPosServer(url);
            Server.Start();
            // The Guid makes the host's temporary directory new for each run.
            Host = new FrontHost(Path.Combine(Path.GetTempPath(), "titanpos-tests-" + Guid.NewGuid()), Answers, Output);
            Host.LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FrontHost.PluginFile));
            // The register is created with the same url the server listens on, so every plug-in
            // call in these tests reaches that server.
            Host.CreateCashRegister(url);
            // This login, with its "Кассир" argument, is the state the cashier test restores at
            // its end.
            Host.LogIn("Анна", "Кассир");
        }

        /// <summary>
        /// The replacement server refuses openShift while a shift is open, so the command is sent
        /// only when the register reports the shift as closed.
        /// </summary>
        public static void OpenShift()
        {
            if (!TitanPosApi.GetState().ShiftOpened)
                Host.Execute("open");
        }
    }

    public class JobTests
    {
        /// <summary>
        /// This field reads Front.Host, which runs Front's static constructor before the first
        /// test's body.
        /// </summary>
        private readonly FrontHost host = Front.Host;

        [Fact]
        public void OpenShiftButtonOpensTheShiftAndReopensAnOpenOne()
        {
            // The shift is open before the button is pressed, so the expected Z report shows that
            // the button closes the open shift before it opens a new one.
            Front.OpenShift();
            host.PressButton("TitanPos: Открыть смену");
            Assert.True(TitanPosApi.GetState().ShiftOpened);
            Assert.Contains(Front.Server.Printed, p => p.StartsWith("Z-ОТЧЕТ"));

            // A register that can't be reached is shown to the user.
            var server = TitanPosApi.Server;
            // Only the output written after this length is searched, so errors shown by earlier
            // tests don't count.
            var shown = Front.Output.ToString().Length;
            // Nothing listens on localhost port 1 in these tests, so the next call fails to
            // connect.
            TitanPosApi.Server = "http://localhost:1/tsrv";
            host.PressButton("TitanPos: Открыть смену");
            // The url is restored before the assertion, so a failing assertion can't leave later
            // tests pointed at the dead port.
            TitanPosApi.Server = server;
            Assert.Contains("[Ошибка]", Front.Output.ToString().Substring(shown));
        }

        [Fact]
        public void CloseShiftButtonClosesTheShift()
        {
            Front.OpenShift();
            host.PressButton("TitanPos: Закрыть смену");
            Assert.False(TitanPosApi.GetState().ShiftOpened);
            // Closing it again fails, and the register's error is shown.
            host.PressButton("TitanPos: Закрыть смену");
            // The server checks that a shift is open before it handles closeShift, so its error
            // text is the last line shown.
            Assert.EndsWith("[Ошибка] AVQFR_SHIFT_IS_CLOSED" + Environment.NewLine, Front.Output.ToString());
        }

        [Fact]
        public void SaleRefundAndCancellationChangeTheRegisterTotals()
        {
            Front.OpenShift();
            var before = host.CashRegister.GetCashRegisterData(new GetCashRegisterStatusTask());
            var order = host.ChangeOrder(101, OrderStatus.Bill, 0, 0);
            // The payments add up to 2000 + 1250 = 3250, which matches the asserted income: 1500 ×
            // 2 + 300, less the 50 in the tea line.
            var sale = host.CashRegister.DoCheque(host.Sale(order, new[] { "Плов*1500*2", "Чай*300*1*50", "cash=2000", "card=1250" }), host.ViewManager, host, host);
            // Only the cash payment adds to CashSum, so it grows by 2000 and not by 3250.
            Assert.Equal(before.CashSum + 2000, sale.CashSum);
            Assert.Equal(before.TotalIncomeSum + 3250, sale.TotalIncomeSum);

            var other = host.ChangeOrder(102, OrderStatus.Bill, 0, 0);
            host.CashRegister.DoCheque(host.Sale(other, new[] { "Суп*800*1", "cash=800" }), host.ViewManager, host, host);
            // The last sold order is cancelled by rolling its receipt back.
            var cancel = host.CashRegister.DoCheque(host.Return(other, true), host.ViewManager, host, host);
            // Rolling back the 800 cash soup receipt brings the cash back to what it was just
            // after the first sale.
            Assert.Equal(sale.CashSum, cancel.CashSum);
            // An earlier order is refunded line by line, its payments split in proportion.
            var refund = host.CashRegister.DoCheque(host.Return(order, false), host.ViewManager, host, host);
            // After the refund, both the cash and the income are back to the values read before
            // the first sale.
            Assert.Equal(before.CashSum, refund.CashSum);
            Assert.Equal(before.TotalIncomeSum, refund.TotalIncomeSum);

            // A refund whose result sum is zero goes out line by line with no payments.
            var free = host.ChangeOrder(103, OrderStatus.Bill, 0, 0);
            host.CashRegister.DoCheque(host.Sale(free, new[] { "Хлеб*50*1", "Соус*30*1", "card=80" }), host.ViewManager, host, host);
            // Order 104 is sold after 103, so 103 is no longer the last sold order when it is
            // returned.
            host.CashRegister.DoCheque(host.Sale(host.ChangeOrder(104, OrderStatus.Bill, 0, 0), new[] { "Вода*100*1", "card=100" }), host.ViewManager, host, host);
            var zero = host.Return(free, false);
            // The sum is forced to zero after the return task is built, so the lines keep their
            // prices while the result sum is zero.
            zero.ResultSum = 0;
            Assert.NotNull(host.CashRegister.DoCheque(zero, host.ViewManager, host, host).DocumentNumber);
        }

        [Fact]
        public void PayInAndPayOutMoveCash()
        {
            Front.OpenShift();
            var payIn = host.CashRegister.DoPayIn(new PayInTask { Sum = 500 }, host.CurrentUser, host.ViewManager);
            var payOut = host.CashRegister.DoPayOut(new PayOutTask { Sum = 200 }, host.CurrentUser, host.ViewManager);
            // The 500 pay-in adds to the cash and the 200 pay-out takes from it, so the second
            // reading is 200 lower than the first.
            Assert.Equal(payIn.CashSum - 200, payOut.CashSum);
            // A withdrawal above the cash in the drawer is refused by the register.
            Assert.Throws<DeviceNotStartedException>(() =>
                host.CashRegister.DoPayOut(new PayOutTask { Sum = payOut.CashSum.Value + 1 }, host.CurrentUser, host.ViewManager));
            // The refused pay-out surfaces as DeviceNotStartedException, so Start is called again
            // before later tests use the register.
            host.CashRegister.Start();
        }

        [Fact]
        public void XReportIsPrintedAndZReportClosesTheShiftWithOrderCounters()
        {
            Front.OpenShift();
            Assert.NotNull(host.CashRegister.DoXReport(new XReportTask(), host.CurrentUser, host.ViewManager).DocumentNumber);
            Assert.Contains(Front.Server.Printed, p => p.StartsWith("X-ОТЧЕТ"));
            // A deleted order with equal sums is the one cancellation counted in the Z report
            // below.
            host.ChangeOrder(201, OrderStatus.Deleted, 100, 100);
            var z = host.CashRegister.DoZReport(new CafeSession(), new ZReportTask(), host.CurrentUser, host.ViewManager);
            Assert.False(TitanPosApi.GetState().ShiftOpened);
            // The Z report is printed as indented JSON, hence the space after the colon in the
            // searched text.
            Assert.Contains("\"OrdersCancelCount\": 1", Front.Server.Printed.Last());

            // The Z report can be printed again by its number.
            Front.Answers.Lines.Enqueue(z.DocumentNumber);
            // The button's dialog reads the number queued just above.
            host.PressButton("TitanPos: Печать копии Z отчета");
            Assert.StartsWith("КОПИЯ Z-ОТЧЕТА", Front.Server.Printed.Last());

            // A Z report the register refuses keeps the shift's orders for the next try.
            var kept = host.ChangeOrder(202, OrderStatus.Deleted, 100, 100);
            // The Z report above already closed the shift, so the register refuses this second
            // one.
            Assert.Throws<DeviceNotStartedException>(() => host.CashRegister.DoZReport(new CafeSession(), new ZReportTask(), host.CurrentUser, host.ViewManager));
            host.CashRegister.Start();
            // The deleted order 202 is still in the order counter after the refusal.
            Assert.Contains(Resto.Front.Api.TitanPosPlugin.TitanPosPlugin.OrderCounter.GetData().orders, o => o.Id == kept.Id);
        }

        [Fact]
        public void ReceiptSearchShowsTheReceiptAndPrintsItsCopy()
        {
            Front.OpenShift();
            var order = host.ChangeOrder(301, OrderStatus.Bill, 0, 0);
            var sale = host.CashRegister.DoCheque(host.Sale(order, new[] { "Кофе*450*2", "cash=900" }), host.ViewManager, host, host);
            Front.Answers.Lines.Enqueue(sale.DocumentNumber);
            // The first answer is the receipt number for the search dialog; the second says yes to
            // printing a copy.
            Front.Answers.Lines.Enqueue("да");
            host.PressButton("TitanPos: Поиск чека");
            Assert.Contains("Кофе 1", Front.Output.ToString());
            Assert.StartsWith("КОПИЯ", Front.Server.Printed.Last());

            // No document has this number, so the search ends with the error checked below.
            Front.Answers.Lines.Enqueue("99999");
            host.PressButton("TitanPos: Поиск чека");
            Assert.EndsWith("[Ошибка] Документ не найден" + Environment.NewLine, Front.Output.ToString());
        }

        [Fact]
        public void InfoAndSetCashierButtonsReachTheRegister()
        {
            Front.OpenShift();
            host.LogIn("Борис", null);
            host.PressButton("TitanPos: Установить кассиром текущего пользователя");
            Assert.Equal("Борис", TitanPosApi.GetState().Cashier);
            host.PressButton("TitanPos: Информация");
            Assert.Contains("Последний UID:", Front.Output.ToString());
            // Logging back in as the cashier used by the static constructor sets the register's
            // cashier back to that user for the tests that follow.
            host.LogIn("Анна", "Кассир");
            Assert.Equal("Анна", TitanPosApi.GetState().Cashier);
        }

        [Fact]
        public void PrintTextSendsEachPageAndOpensTheDrawer()
        {
            Front.OpenShift();
            var document = XElement.Parse("<doc><f0>A</f0><pagecut/><f1>B</f1><pulse/></doc>");
            host.CashRegister.PrintText(new PrintTextTask { Document = new Document { Markup = document } }, host.CurrentUser, host.ViewManager);
            // Only the last three printed texts come from this task: one per page between the page
            // cuts, then the drawer opened by the pulse element.
            var printed = Front.Server.Printed.Skip(Front.Server.Printed.Count - 3).ToList();
            Assert.Equal(new[] { "A", "[@AT=h=AT@]B", "Денежный ящик открыт" }, printed);
        }

        [Fact]
        public void BillChequeCarriesTheRegisterName()
        {
            Front.OpenShift();
            // The bill is printed for an order with equal sums, and the plug-in adds exactly one
            // element to it.
            var headers = host.PrintBill(host.ChangeOrder(401, OrderStatus.Bill, 10, 10));
            Assert.Equal("left", headers.Single().Name.LocalName);
        }

        [Fact]
        public void OrderChangesAreKeptAndCafeSessionClosingClearsCounters()
        {
            // The order's sums are 1000 and 850, so the plug-in keeps it with a discount of 1000 −
            // 850 = 150.
            host.ChangeOrder(501, OrderStatus.New, 1000, 850);
            var kept = Resto.Front.Api.TitanPosPlugin.TitanPosPlugin.OrderCounter.GetData().orders.Single(o => o.Id == host.Orders.Single(x => x.Number == 501).Id);
            Assert.Equal(150, kept.DiscountSum);
            Resto.Front.Api.TitanPosPlugin.TitanPosPlugin.ChangeCounter(10, 10);
            // Closing the cafe session clears the counters, so the 10 set just above is gone.
            host.CloseCafeSession();
            Assert.Equal(0, Resto.Front.Api.TitanPosPlugin.TitanPosPlugin.GetCash());
        }

        [Fact]
        public void IdentifierCodesAreRecognisedByTheHandler()
        {
            var item = new OrderItem { Name = "Сигареты" };
            // The handler is called directly with a new order and item, so no shift or register
            // state is involved.
            Assert.True(host.IdentifierCodeHandler.IsIdentifierCodeSupported(new Host.Order(), item, "0104601234567890215abcdefghijklm", out _));
            Assert.False(host.IdentifierCodeHandler.IsIdentifierCodeSupported(new Host.Order(), item, "12345", out _));
        }
    }
}
