/*
 * Tests for code classification, splitting a printed document into pages, driver parameters,
 * on-disk list storage, service error reporting and closed-shift behaviour. Tests read Front.Host
 * before using static helpers, and the session and shift tests call Front.OpenShift first. The
 * storage test shares the file "rule-test.json" between instances, and the error test swaps the
 * static TitanPosApi.Server and puts it back.
 */
using System.IO;
using System.Xml.Linq;
using Resto.Front.Api.TitanPosPlugin;
using Xunit;

namespace TitanPosPlugin.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The 21-character code is UKZ and the one with letters in place of digits is SI. A hyphen
        /// at that position, or a blank string, gives None.
        /// </summary>
        [Theory]
        [InlineData("010460123456789021abc", MarkType.UKZ)]
        [InlineData("0104601234567890XXabcdefghijklm", MarkType.SI)]
        [InlineData("01046012345678902-abcdefghijklm", MarkType.None)]
        [InlineData("  ", MarkType.None)]
        public void MarkHelperTellsUkzFromSi(string code, MarkType expected)
        {
            Assert.Equal(expected, MarkHelper.CheckMark(code));
        }

        [Fact]
        public void DocumentsSplitAtPageCutsOnlyOutsideFiscalText()
        {
            // The host value is discarded; only reading the property matters here.
            var _ = Front.Host;
            var document = XElement.Parse("<doc><f0>A</f0><pagecut/><f2>B</f2><barcode>123</barcode><qrcode> </qrcode><pagecut/><f0> </f0><pulse/></doc>");
            var pages = TitanPosApi.GetDocuments(document, false, out var openBox);
            // Each pagecut ends a page; the blank qrcode and blank f0 add no text, so the last
            // segment yields no page. The pulse element sets openBox.
            Assert.Equal(new[] { "A", "[@AT=wh=AT@]B\n[@BC=123,1=BC@]" }, pages);
            Assert.True(openBox);
            // Cheque text joins every printable line with a newline each and ignores pagecuts; a
            // null document gives null.
            Assert.Equal("A\n[@AT=wh=AT@]B\n[@BC=123,1=BC@]\n", TitanPosApi.GetChequeText(document));
            Assert.Null(TitanPosApi.GetChequeText(null));
        }

        [Fact]
        public void DriverParametersComeFromTheConfiguration()
        {
            var parameters = Front.Host.CashRegister.GetCashRegisterDriverParameters();
            Assert.Equal(38, parameters.Font0Width);
            Assert.Equal(19, parameters.Font2Width);
            Assert.True(parameters.IsCancellationSupported);
            Assert.False(parameters.ZeroCashOnClose);
        }

        [Fact]
        public void StorageKeepsItsDataOnDisk()
        {
            var _ = Front.Host;
            var storage = new ListStorage<StorageData>("rule-test.json");
            var id = System.Guid.NewGuid();
            storage.AddData(new StorageData { orderId = id, number = 1 });
            storage.AddData(new StorageData { orderId = id, number = 2 });
            // A fresh instance reads the same file, so this checks the disk copy; the later record
            // for the id (number 2) is returned.
            Assert.Equal(2, new ListStorage<StorageData>("rule-test.json").GetData(id).number);
            storage.RemoveData(id);
            Assert.Null(new ListStorage<StorageData>("rule-test.json").GetData(id));
        }

        [Fact]
        public void ServiceErrorsReachTheCaller()
        {
            Front.OpenShift();
            // An open cashier session is not an error.
            TitanPosApi.OpenSession("Анна", out var error, out var code);
            Assert.Null(error);
            Assert.Equal(ResponseCodes.SessionAlreadyOpen, code);
            // An unknown receipt gives nothing; no reply at all gives the fixed error text.
            Assert.Null(TitanPosApi.GetReceipt(424242));
            var server = TitanPosApi.Server;
            // Port 1 on localhost gets no reply. The original server is restored before the
            // assertions, so later tests use it.
            TitanPosApi.Server = "http://localhost:1/tsrv";
            TitanPosApi.XReport(out error, out code);
            TitanPosApi.Server = server;
            Assert.NotNull(error);
            Assert.Null(code);
        }

        [Fact]
        public void ClosedShiftRefusesSales()
        {
            Front.OpenShift();
            Front.Host.PressButton("TitanPos: Закрыть смену");
            // A closed shift gives the all-null register data and leaves the register working.
            var data = Front.Host.CashRegister.GetCashRegisterData(new Resto.Front.Api.Data.Device.Tasks.GetCashRegisterStatusTask());
            Assert.Null(data.CashSum);
            Assert.Equal(Resto.Front.Api.Data.Device.State.Activated, Front.Host.CashRegister.GetDeviceInfo().State);
            var order = Front.Host.ChangeOrder(601, Resto.Front.Api.Data.Orders.OrderStatus.Bill, 0, 0);
            // The sale holds one item string and a cash payment of 100; DoCheque must refuse it on
            // the closed shift.
            var task = Front.Host.Sale(order, new[] { "Вода*100*1", "cash=100" });
            Assert.Throws<Resto.Front.Api.Exceptions.PaymentActionFailedException>(() =>
                Front.Host.CashRegister.DoCheque(task, Front.Host.ViewManager, Front.Host, Front.Host));
        }
    }
}
