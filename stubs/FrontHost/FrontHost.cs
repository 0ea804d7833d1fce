/*
 * Stand-in for the POS front program that loads plug-ins through Resto.Front.Api, which can't be
 * had here. A console: it implements the plug-in API in memory, sets PluginContext, creates the
 * plug-in, then runs the cashier's typed commands. Receipts print as text to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class FrontHost : IOperationService, IPluginIntegrationService, IViewManager, IDisposable
    {
        private const int Width = 42;
        private const string Help = "Commands: order SUM | delivery SUM | pay N SUM [TYPE] | close N | return N | orders | menu | press K | quit";

        private readonly string _configsPath;
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly List<User> _users;
        private readonly List<PaymentType> _paymentTypes;
        private readonly List<DonationType> _donationTypes;
        private readonly List<Order> _orders = new();
        private readonly Dictionary<string, IPaymentProcessor> _paymentSystems = new();
        private readonly List<IChequeTaskProcessor> _chequeProcessors = new();
        private readonly List<(string Caption, Action<IViewManager> Callback)> _buttons = new();
        private readonly Surroundings _surroundings = new();

        /// <param name="users">NAME:PIN[:admin]; the first is the cashier on shift.</param>
        public FrontHost(string configsPath, IEnumerable<string> users, TextReader input, TextWriter output)
        {
            _configsPath = Directory.CreateDirectory(configsPath).FullName;
            _input = input;
            _output = TextWriter.Synchronized(output);
            _users = users.Select(item => item.Split(':'))
                .Select(parts => new User(parts[0], parts[1], parts.Length > 2 && parts[2] == "admin")).ToList();
            var card = new PaymentType("Dejavoo Card", PaymentTypeKind.External, "dejavoo_card_payment");
            var tips = new PaymentType("Credit Card Tips", PaymentTypeKind.External, "dejavoo_tip_payment");
            var fee = new PaymentType("CC Processing Fee", PaymentTypeKind.External, "dejavoo_fee_payment");
            _paymentTypes = [card, tips, fee, new PaymentType("Cash", PaymentTypeKind.Cash, null)];
            _donationTypes = [new DonationType("Tips", tips), new DonationType("Processing fee", fee)];
        }

        public DejavooPlugin Plugin { get; private set; }

        public void Start()
        {
            PluginContext.Operations = this;
            PluginContext.Integration = this;
            Plugin = new DejavooPlugin();
        }

        public void Dispose()
        {
            Plugin?.Dispose();
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "order":
                    case "delivery":
                        lock (_orders)
                        {
                            var sum = decimal.Parse(words[1]);
                            var order = words[0] == "order" ? new Order(_orders.Count + 1, sum, _users[0]) : new DeliveryOrder(_orders.Count + 1, sum, _users[0]);
                            _orders.Add(order);
                            _output.WriteLine($"{words[0]} #{order.Number} of {sum:F2}");
                        }

                        break;
                    case "pay":
                        Pay(FindOrder(words[1]), decimal.Parse(words[2]), words.Length > 3 ? string.Join(" ", words.Skip(3)) : "Dejavoo Card");
                        break;
                    case "close":
                        Close(FindOrder(words[1]));
                        break;
                    case "return":
                        Return(FindOrder(words[1]));
                        break;
                    case "orders":
                        foreach (var order in GetOrders())
                        {
                            _output.WriteLine($"#{order.Number} {(order is IDeliveryOrder ? "delivery" : "order")} {order.Status} {order.ResultSum:F2}");
                            order.Payments.Concat(order.Donations).ToList()
                                .ForEach(item => _output.WriteLine($"  {(order.Donations.Contains(item) ? "donation" : "payment")} {item.Type.Name} {item.Sum:F2}"));
                        }

                        break;
                    case "menu":
                        for (var i = 0; i < _buttons.Count; i++)
                        {
                            _output.WriteLine($"{i + 1}. {_buttons[i].Caption}");
                        }

                        break;
                    case "press":
                        _buttons[int.Parse(words[1]) - 1].Callback(this);
                        break;
                    case "quit":
                        return false;
                    default:
                        _output.WriteLine(Help);
                        break;
                }
            }
            catch (Exception e)
            {
                _output.WriteLine($"Failed: {e.Message}");
            }

            return true;
        }

        private Order FindOrder(string number)
        {
            return _orders.FirstOrDefault(order => order.Number.ToString() == number) ?? throw new EntityNotFoundException($"No order #{number}.");
        }

        private void Pay(Order order, decimal sum, string typeName)
        {
            var type = _paymentTypes.FirstOrDefault(item => item.Name == typeName) ?? throw new EntityNotFoundException($"No payment type {typeName}.");
            var payment = new PaymentItem(sum, type, null);
            if (type.SystemKey == null || !_paymentSystems.TryGetValue(type.SystemKey, out var processor))
            {
                lock (order.PaymentList) order.PaymentList.Add(payment);
                return;
            }

            var context = new PaymentDataContext(null);
            try
            {
                processor.CollectData(order.Id, type.Id, _users[0], _surroundings, this, context);
                lock (order.PaymentList) order.PaymentList.Add(payment);
                processor.Pay(sum, order, payment, Guid.NewGuid(), _surroundings, _users[0], this, _surroundings, this, context);
                payment.AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = context.GetCustomData() };
                _output.WriteLine($"Paid {sum:F2} by {type.Name} on order #{order.Number}");
            }
            catch (PaymentActionFailedException e)
            {
                lock (order.PaymentList) order.PaymentList.Remove(payment);
                _output.WriteLine($"Payment failed: {e.Message}");
            }
        }

        private void Close(Order order)
        {
            var payments = order.Payments;
            var task = new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                OperationTime = DateTime.Now,
                CashierName = _users[0].Name,
                ResultSum = order.ResultSum,
                CardPayments = payments.Where(item => item.Type.Kind != PaymentTypeKind.Cash).Select(item => new ChequePayment { Name = item.Type.Name, Sum = item.Sum }).ToList(),
                CashPayments = payments.Where(item => item.Type.Kind == PaymentTypeKind.Cash).Select(item => new ChequePayment { Name = item.Type.Name, Sum = item.Sum }).ToList()
            };
            var results = _chequeProcessors.Select(processor => processor.BeforeDoCheckAction(task, _surroundings, new CashRegisterChequeExtensions(), this)).ToList();

            var cheque = new XElement("left");
            results.SelectMany(result => result.BeforeCheque).ToList().ForEach(document => cheque.Add(document.Markup));
            cheque.Add(new XElement("center", $"CHEQUE #{order.Number}"), new XElement("line"));
            task.CardPayments.Concat(task.CashPayments).ToList()
                .ForEach(item => cheque.Add(new XElement("pair", new XAttribute("left", item.Name), new XAttribute("right", $"{item.Sum:F2}"))));
            cheque.Add(new XElement("pair", new XAttribute("left", "TOTAL"), new XAttribute("right", $"{order.ResultSum:F2}")), new XElement("line"));
            results.SelectMany(result => result.AfterCheque).ToList().ForEach(document => cheque.Add(document.Markup));
            Print(_surroundings, new Document { Markup = cheque });

            order.Status = OrderStatus.Closed;
            order.CloseTime = DateTime.Now;
            _chequeProcessors.ForEach(processor => processor.AfterDoCheckAction(task, new PostResult(), _surroundings, this));
        }

        private void Return(Order order)
        {
            foreach (var payment in order.Payments.Where(item => ((PaymentType) item.Type).SystemKey != null))
            {
                var context = new PaymentDataContext((payment.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData);
                try
                {
                    _paymentSystems[((PaymentType) payment.Type).SystemKey]
                        .ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), _surroundings, _users[0], _surroundings, this, context);
                    lock (order.PaymentList) order.PaymentList.Remove(payment);
                    _output.WriteLine($"Returned {payment.Sum:F2} of order #{order.Number}");
                }
                catch (PaymentActionFailedException e)
                {
                    _output.WriteLine($"Return failed: {e.Message}");
                }
            }
        }

        private User Check(ICredentials credentials)
        {
            return credentials as User is { } user && _users.Contains(user) ? user : throw new UnauthorizedAccessException("Editing an order needs a user's credentials.");
        }

        private static IDisposable Undo(Action action) => System.Reactive.Disposables.Disposable.Create(action);

        #region IPluginIntegrationService, IViewManager

        public string GetConfigsDirectoryPath() => _configsPath;

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
        {
            var button = (caption, callback);
            _buttons.Add(button);
            return Undo(() => _buttons.Remove(button));
        }

        public string ShowKeypadDialog(string title)
        {
            _output.Write($"{title}: ");
            return _input.ReadLine();
        }

        #endregion

        #region IOperationService

        public ICredentials AuthenticateByPin(string pin) =>
            _users.FirstOrDefault(user => user.Pin == pin) ?? throw new UnauthorizedAccessException("No user has this PIN.");

        public bool HasAdminRight(ICredentials credentials) => Check(credentials).IsAdmin;

        public IUser GetCurrentUser() => _users[0];

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            _paymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return Undo(() => _paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            _chequeProcessors.Add(chequeTaskProcessor);
            return Undo(() => _chequeProcessors.Remove(chequeTaskProcessor));
        }

        public IEnumerable<IOrder> GetOrders()
        {
            lock (_orders) return _orders.ToArray();
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"No order {orderId}.");

        public IOrder TryGetOrderById(Guid orderId) => GetOrders().FirstOrDefault(order => order.Id == orderId);

        public IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) => GetOrders().OfType<IDeliveryOrder>();

        public IEnumerable<IPaymentType> GetPaymentTypes() => _paymentTypes;

        public IPaymentType GetPaymentTypeById(Guid paymentTypeId) => _paymentTypes.First(type => type.Id == paymentTypeId);

        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType) paymentType).SystemKey;

        public void AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials)
        {
            Check(credentials);
            var target = (Order) GetOrderById(order.Id);
            lock (target.PaymentList) target.PaymentList.Add(new PaymentItem(sum, paymentType, additionalData));
            _output.WriteLine($"Preliminary payment {sum:F2} by {paymentType.Name} added to delivery order #{order.Number}");
        }

        public IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => _donationTypes;

        public IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, object additionalData, bool isFiscal, decimal sum)
        {
            Check(credentials);
            var target = (Order) GetOrderById(order.Id);
            var donation = new PaymentItem(sum, paymentType, additionalData);
            lock (target.PaymentList) target.DonationList.Add(donation);
            return donation;
        }

        public void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation)
        {
            Check(credentials);
            var target = (Order) GetOrderById(order.Id);
            lock (target.PaymentList)
            {
                if (!target.DonationList.Remove(donation))
                {
                    throw new EntityNotFoundException($"No donation {donation.Id} in order #{order.Number}.");
                }
            }
        }

        public IRestaurant GetHostRestaurant() => _surroundings;

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => _surroundings;

        public IPrinterRef TryGetReceiptChequePrinter() => _surroundings;

        public IPrinterRef TryGetBillPrinter() => null;

        public IPrinterRef TryGetDocumentPrinter() => null;

        public IPrinterRef GetReportPrinter() => _surroundings;

        public void Print(IPrinterRef printer, Document document)
        {
            _output.WriteLine(string.Join(Environment.NewLine, Render(document.Markup).Prepend(new string('=', Width)).Append(new string('=', Width))));
        }

        #endregion

        /// <summary>The receipt markup as text lines of the printer's width.</summary>
        private static IEnumerable<string> Render(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "line":
                    return [new string('-', Width)];
                case "np":
                    return [string.Empty];
                case "center":
                    return [element.Value.PadLeft((Width + element.Value.Length) / 2)];
                case "pair":
                    var left = (string) element.Attribute("left");
                    var right = (string) element.Attribute("right");
                    return [left + right.PadLeft(Math.Max(Width - left.Length, right.Length + 1))];
                case "table":
                    var columns = element.Element("columns").Elements().Count();
                    var cells = element.Element("cells").Elements().Select(cell => cell.Value.PadLeft(Width / columns)).ToList();
                    return Enumerable.Range(0, cells.Count / columns).Select(row => string.Concat(cells.Skip(row * columns).Take(columns)));
                default:
                    return element.HasElements ? element.Elements().SelectMany(Render) : [element.Value];
            }
        }

        public static void Main(string[] args)
        {
            string configs = "configs";
            var users = new List<string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--configs") configs = args[i + 1];
                else if (args[i] == "--user") users.Add(args[i + 1]);
            }

            if (users.Count == 0)
            {
                Console.Error.WriteLine("Usage: FrontHost.exe --configs DIR --user NAME:PIN[:admin] [--user ...]");
                Environment.Exit(2);
            }

            using (var front = new FrontHost(configs, users, Console.In, Console.Out))
            {
                front.Start();
                Console.WriteLine(Help);
                do
                {
                    Console.Write("> ");
                } while (front.Execute(Console.ReadLine() ?? "quit"));
            }
        }
    }
}
