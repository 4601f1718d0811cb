// Stand-in for the front program that loads the plug-in: it fills PluginContext with its own
// services (console log, data folder, menu, notifications, users kept in the data folder and
// orders), creates the plug-in as the front does, creates the cash register from the registered
// factory and carries out typed commands against them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Host
{
    public class FrontHost : IOperationService, INotificationService, IIntegrationService, ILog, IChequePrintingNotification, IOperationDataContext
    {
        public const string PluginFile = "Resto.Front.Api.TitanPosPlugin.dll";

        private readonly string dataDirectory;
        private readonly string usersFile;
        private readonly TextWriter output;
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<IReadOnlyList<IUser>> userSessionChanged = new Subject<IReadOnlyList<IUser>>();
        private readonly Subject<ICafeSession> cafeSessionClosing = new Subject<ICafeSession>();
        private readonly List<Func<Guid, ChequeExtensions>> billChequePrinting = new List<Func<Guid, ChequeExtensions>>();
        private readonly Dictionary<Order, ChequeTask> lastCheques = new Dictionary<Order, ChequeTask>();

        public FrontHost(string dataDirectory, TextReader input, TextWriter output)
        {
            this.dataDirectory = dataDirectory;
            this.output = output;
            Directory.CreateDirectory(dataDirectory);
            usersFile = Path.Combine(dataDirectory, "users.json");
            if (File.Exists(usersFile)) Users.AddRange(JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(usersFile)));
            ViewManager = new ConsoleViewManager(input, output);
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownRequested += () => { output.WriteLine("Plug-in asked to shut down"); Plugin?.Dispose(); Plugin = null; };
        }

        public IViewManager ViewManager { get; }
        public IFrontPlugin Plugin { get; private set; }
        public ICashRegisterFactory CashRegisterFactory { get; private set; }
        public IIdentifierCodeHandler IdentifierCodeHandler { get; private set; }
        public ICashRegister CashRegister { get; private set; }
        public Dictionary<string, Action<ValueTuple<IViewManager>>> MenuButtons { get; } = new Dictionary<string, Action<ValueTuple<IViewManager>>>();
        public List<User> Users { get; } = new List<User>();
        public List<Order> Orders { get; } = new List<Order>();
        public User CurrentUser { get; private set; }

        /// <summary>Creates the plug-in from its assembly by its public parameterless constructor, as the front does.</summary>
        public void LoadPlugin(string path)
        {
            var type = Assembly.LoadFrom(path).GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Plugin = (IFrontPlugin)Activator.CreateInstance(type);
        }

        /// <summary>Creates and starts the register from the registered factory's default settings, pointed at the given TitanPos url.</summary>
        public ICashRegister CreateCashRegister(string titanPosUrl)
        {
            var settings = (CashRegisterSettings)CashRegisterFactory.DefaultDeviceSettings;
            settings.Settings = settings.Settings.Select(s => s.Name == "IpAddressSetting"
                ? new DeviceStringSetting { Name = s.Name, Label = s.Label, Value = titanPosUrl, MaxLength = 200 }
                : s).ToList();
            CashRegister = CashRegisterFactory.Create(Guid.NewGuid(), settings);
            CashRegister.Start();
            output.WriteLine($"Register '{CashRegister.DeviceName}': {CashRegister.GetDeviceInfo().State} {CashRegister.GetDeviceInfo().Comment}");
            return CashRegister;
        }

        #region Front services
        public void Info(string message) => output.WriteLine("INFO  " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => output.WriteLine("WARN  " + message);
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void Error(string message) => output.WriteLine("ERROR " + message);

        public string GetDataStorageDirectoryPath() => dataDirectory;

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            CashRegisterFactory = factory;
            return Disposable.Create(() => CashRegisterFactory = null);
        }

        public IDisposable RegisterIdentifierCodeHandler(IIdentifierCodeHandler handler)
        {
            IdentifierCodeHandler = handler;
            return Disposable.Create(() => IdentifierCodeHandler = null);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager>> callback)
        {
            MenuButtons[caption] = callback;
            return Disposable.Create(() => MenuButtons.Remove(caption));
        }

        public IUser GetCurrentUser() => CurrentUser;
        public IUser GetUserById(Guid id) => Users.FirstOrDefault(u => u.Id == id);
        public IOrder TryGetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id);

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<IReadOnlyList<IUser>> UserSessionChanged => userSessionChanged;
        public IObservable<ICafeSession> CafeSessionClosing => cafeSessionClosing;
        public IChequePrintingNotification BillChequePrinting => this;

        public IDisposable Subscribe(Func<Guid, ChequeExtensions> handler)
        {
            billChequePrinting.Add(handler);
            return Disposable.Create(() => billChequePrinting.Remove(handler));
        }
        #endregion

        #region Front actions
        public void PressButton(string caption) => MenuButtons[caption](ValueTuple.Create(ViewManager));

        public User LogIn(string name, string role)
        {
            var user = Users.FirstOrDefault(u => u.Name == name);
            if (user == null)
            {
                Users.Add(user = new User { Name = name });
            }
            if (role != null && user.Roles.All(r => r.Name != role))
            {
                user.Roles.Add(new Role { Name = role });
            }
            user.IsSessionOpen = true;
            CurrentUser = user;
            File.WriteAllText(usersFile, JsonConvert.SerializeObject(Users));
            userSessionChanged.OnNext(Users.ToList());
            return user;
        }

        public void LogOut(string name)
        {
            var user = Users.Single(u => u.Name == name);
            user.IsSessionOpen = false;
            if (CurrentUser == user) CurrentUser = Users.FirstOrDefault(u => u.IsSessionOpen);
            userSessionChanged.OnNext(Users.ToList());
        }

        /// <summary>Creates or changes order number and tells the plug-in.</summary>
        public Order ChangeOrder(int number, OrderStatus status, decimal fullSum, decimal resultSum, int? stornedNumber = null)
        {
            var order = Orders.FirstOrDefault(o => o.Number == number);
            if (order == null)
            {
                Orders.Add(order = new Order { Number = number });
            }
            order.Status = status;
            order.FullSum = fullSum;
            order.ResultSum = resultSum;
            order.StornedOrderId = stornedNumber == null ? (Guid?)null : Orders.Single(o => o.Number == stornedNumber).Id;
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            return order;
        }

        /// <summary>
        /// Each closing hands the plug-in a new CafeSession with a fresh Id, unlike the front,
        /// which reports the session that is actually being closed.
        /// </summary>
        public void CloseCafeSession() => cafeSessionClosing.OnNext(new CafeSession());

        /// <summary>Gathers the subscribers' additions to the bill of an order, then sends the bill task to the register.</summary>
        public List<XElement> PrintBill(Order order)
        {
            var headers = billChequePrinting.Select(h => h(order.Id)?.BeforeHeader).ToList();
            headers.ForEach(h => output.WriteLine($"Bill {order.Number}: {h}"));
            Show(CashRegister.DoBillCheque(new BillTask(), ViewManager));
            return headers;
        }

        /// <summary>
        /// A sale cheque for an order from items "name*price*amount[*discount]" and payments
        /// "cash=sum" or "card=sum" (a card payment registered as cashless).
        /// </summary>
        public ChequeTask Sale(Order order, IEnumerable<string> parts)
        {
            var task = new ChequeTask { OrderId = order.Id, OrderNumber = order.Number, TableNumber = "1" };
            foreach (var part in parts)
            {
                if (part.StartsWith("cash="))
                {
                    task.CashPayment += Number(part.Substring(5));
                    continue;
                }
                if (part.StartsWith("card="))
                {
                    task.CardPayments.Add(new ChequePayment { Name = "Банковская карта", Sum = Number(part.Substring(5)), PaymentRegisterId = "cashless" });
                    continue;
                }
                var item = part.Split('*');
                decimal price = Number(item[1]), amount = Number(item[2]), discount = item.Length > 3 ? Number(item[3]) : 0;
                task.Sales.Add(new ChequeSale
                {
                    Code = (task.Sales.Count + 1).ToString(),
                    Name = item[0],
                    Price = price,
                    Amount = amount,
                    DiscountSum = discount,
                    Sum = price * amount - discount,
                    GuestName = "Гость 1"
                });
            }
            task.ResultSum = task.Sales.Sum(s => s.Sum ?? 0);
            order.FullSum = task.Sales.Sum(s => s.Price * s.Amount ?? 0);
            order.ResultSum = task.ResultSum;
            lastCheques[order] = task;
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            return task;
        }

        /// <summary>The order's last sale cheque again, as a refund or a cancellation.</summary>
        public ChequeTask Return(Order order, bool cancellation)
        {
            var sale = lastCheques[order];
            return new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                TableNumber = sale.TableNumber,
                IsRefund = !cancellation,
                IsCancellation = cancellation,
                CashPayment = sale.CashPayment,
                CardPayments = sale.CardPayments.Select(p => new ChequePayment { Name = p.Name, Sum = p.Sum, PaymentRegisterId = p.PaymentRegisterId }).ToList(),
                Sales = sale.Sales.ToList(),
                ResultSum = sale.Sales.Sum(s => s.Sum ?? 0)
            };
        }

        public void Show(object result) => output.WriteLine("Result: " + JsonConvert.SerializeObject(result));

        private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
        #endregion

        /// <summary>Carries out one typed command; see Program for the list.</summary>
        public void Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var args = words.Skip(1).ToArray();
            var user = CurrentUser;
            switch (words[0])
            {
                case "menu":
                    MenuButtons.Keys.Select((k, i) => $"{i + 1}. {k}").ToList().ForEach(output.WriteLine);
                    break;
                case "press":
                    PressButton(MenuButtons.Keys.ElementAt(int.Parse(args[0]) - 1));
                    break;
                case "login":
                    LogIn(args[0], args.Length > 1 ? string.Join(" ", args.Skip(1)) : null);
                    break;
                case "logout":
                    LogOut(args[0]);
                    break;
                case "order":
                    ChangeOrder(int.Parse(args[0]), (OrderStatus)Enum.Parse(typeof(OrderStatus), args[1], true), Number(args[2]), Number(args[3]),
                        args.Length > 4 ? int.Parse(args[4]) : (int?)null);
                    break;
                case "closecafe":
                    CloseCafeSession();
                    break;
                case "bill":
                    PrintBill(Orders.Single(o => o.Number == int.Parse(args[0])));
                    break;
                case "code":
                    var order = Orders.FirstOrDefault() ?? new Order();
                    var supported = IdentifierCodeHandler.IsIdentifierCodeSupported(order, new OrderItem { Name = "item" }, args[0], out var flags);
                    output.WriteLine($"Supported: {supported} ({flags})");
                    if (supported)
                        output.WriteLine("Allowed: " + IdentifierCodeHandler.VerifyIdentifierCode(order, new OrderItem { Name = "item" }, new OrderItemIdentifierCode { Code = args[0] }).IsAllowed);
                    break;
                case "open":
                    Show(CashRegister.DoOpenSession(new OpenSessionTask(), user, ViewManager));
                    break;
                case "x":
                    Show(CashRegister.DoXReport(new XReportTask(), user, ViewManager));
                    break;
                case "z":
                    Show(CashRegister.DoZReport(new CafeSession(), new ZReportTask(), user, ViewManager));
                    break;
                case "data":
                    Show(CashRegister.GetCashRegisterData(new GetCashRegisterStatusTask()));
                    break;
                case "status":
                    Show(CashRegister.GetCashRegisterStatus(new GetCashRegisterStatusTask()));
                    break;
                case "payin":
                    Show(CashRegister.DoPayIn(new PayInTask { Sum = Number(args[0]) }, user, ViewManager));
                    break;
                case "payout":
                    Show(CashRegister.DoPayOut(new PayOutTask { Sum = Number(args[0]) }, user, ViewManager));
                    break;
                case "sale":
                    var saleOrder = Orders.FirstOrDefault(o => o.Number == int.Parse(args[0])) ?? ChangeOrder(int.Parse(args[0]), OrderStatus.Bill, 0, 0);
                    Show(CashRegister.DoCheque(Sale(saleOrder, args.Skip(1)), ViewManager, this, this));
                    break;
                case "refund":
                case "cancel":
                    Show(CashRegister.DoCheque(Return(Orders.Single(o => o.Number == int.Parse(args[0])), words[0] == "cancel"), ViewManager, this, this));
                    break;
                case "print":
                    var document = new XElement("doc", string.Join(" ", args).Split('|').Select(l => new XElement("f0", l)));
                    Show(CashRegister.PrintText(new PrintTextTask { Document = new Document { Markup = document } }, user, ViewManager));
                    break;
                case "drawer":
                    CashRegister.OpenDrawer(user, ViewManager);
                    Show(CashRegister.IsDrawerOpened());
                    break;
                case "params":
                    Show(CashRegister.GetCashRegisterDriverParameters());
                    break;
                case "queryinfo":
                    Show(CashRegister.GetQueryInfo());
                    break;
                case "info":
                    Show(CashRegister.GetDeviceInfo().State + " " + CashRegister.GetDeviceInfo().Comment);
                    break;
                default:
                    output.WriteLine("Unknown command: " + words[0]);
                    break;
            }
        }
    }
}
