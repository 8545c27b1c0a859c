// Stand-in for iikoFront itself (the host that loads the plug-in): keeps orders, clients, payments,
// discounts and the cafe session in memory, implements the operations the plug-in calls, sets
// PluginContext, and offers the cashier's actions (used by examples/FrontHost and the tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public sealed class InMemoryFront : IOperationService, INotificationService, ILog, IIntegrationService
    {
        internal static readonly object Sync = new object();

        private readonly string _dataDir;
        private readonly Entity _cashier = new Entity { Name = "Кассир" };
        private readonly Entity _cashRegister = new Entity { Name = "ФР" };
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<Order> _pastOrders = new List<Order>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly List<IPaymentProcessor> _paymentSystems = new List<IPaymentProcessor>();
        private readonly List<IChequeTaskProcessor> _chequeTaskProcessors = new List<IChequeTaskProcessor>();
        private readonly Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>> _buttons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        private readonly Subject<Guid> _cashChequePrinting = new Subject<Guid>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _toPaymentScreen = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> _fromPaymentScreen = new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        private Entity _cafeSession = new Entity { Number = 1 };
        private int _lastOrderNumber;

        public InMemoryFront(string catalogPath, string dataDir)
        {
            Catalog = JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(catalogPath));
            foreach (var product in Catalog.Products)
                product.Category = Catalog.Categories.FirstOrDefault(c => c.Name == product.CategoryName);
            _dataDir = dataDir;
            Directory.CreateDirectory(GetConfigsDirectoryPath());
            Directory.CreateDirectory(GetDataStorageDirectoryPath());
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        public Catalog Catalog { get; }

        /// <summary>Everything shown to the cashier: messages and printed cheques, in order.</summary>
        public List<string> Shown { get; } = new List<string>();

        public event Action<string> Showing;

        public IReadOnlyList<string> Buttons { get { lock (Sync) return _buttons.Keys.ToList(); } }

        public IReadOnlyList<IPaymentProcessor> PaymentSystems { get { lock (Sync) return _paymentSystems.ToList(); } }

        public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors { get { lock (Sync) return _chequeTaskProcessors.ToList(); } }

        private void Show(string text)
        {
            lock (Sync) Shown.Add(text);
            Showing?.Invoke(text);
        }

        #region The cashier's actions

        /// <summary>A card or QR line as the card reader gives it: Track2 is the text between ';' and '?'.</summary>
        public static CardInputDialogResult CardInput(string line)
        {
            int start = line.IndexOf(';'), end = line.IndexOf('?', start + 1);
            return new CardInputDialogResult { FullCardTrack = line, Track2 = start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : line };
        }

        public IOrder NewOrder()
        {
            lock (Sync)
            {
                var order = new Order { Number = ++_lastOrderNumber, CafeSessionId = _cafeSession.Id };
                _orders.Add(order);
                return order;
            }
        }

        public void AddProduct(Guid orderId, string productNumber, decimal amount = 1, params string[] modifierNumbers)
        {
            lock (Sync)
            {
                var item = new ProductItem();
                Fill(item, productNumber, amount);
                foreach (var number in modifierNumbers)
                    item.Modifiers.Add(Fill(new ModifierItem(), number, amount));
                Find(orderId).ProductItems.Add(item);
            }
        }

        private T Fill<T>(T item, string productNumber, decimal amount) where T : ItemBase
        {
            var product = Catalog.Products.FirstOrDefault(p => p.Number == productNumber) ?? throw new ArgumentException($"Нет продукта {productNumber}");
            item.Product = product;
            item.Cost = product.Price;
            item.Amount = amount;
            return item;
        }

        public bool PressButton(string caption, Guid orderId, IViewManager vm) => Act(() =>
        {
            Action<(IOrder, IOperationService, IViewManager)> callback;
            lock (Sync)
                if (!_buttons.TryGetValue(caption, out callback))
                    throw new ArgumentException($"Нет кнопки {caption}");
            callback((GetOrderById(orderId), this, vm));
        });

        public bool GoToPaymentScreen(Guid orderId, IViewManager vm) =>
            Act(() => _toPaymentScreen.OnNext((GetOrderById(orderId), _cashRegister, this, vm, null)));

        public bool LeavePaymentScreen(Guid orderId, IViewManager vm) =>
            Act(() => _fromPaymentScreen.OnNext((GetOrderById(orderId), GetOrderById(orderId).Payments.ToList(), this, vm)));

        /// <summary>Adds a payment of the named type; a plug-in's type goes through CollectData and OnPaymentAdded.</summary>
        public IPaymentItem AddPayment(Guid orderId, string paymentTypeName, decimal? sum, IViewManager vm)
        {
            PaymentItem item = null;
            Act(() =>
            {
                var type = Catalog.PaymentTypes.FirstOrDefault(t => t.Name == paymentTypeName) ?? throw new ArgumentException($"Нет типа оплаты {paymentTypeName}");
                var processor = ProcessorOf(type);
                var order = Find(orderId);
                item = new PaymentItem { Type = type };
                processor?.CollectData(orderId, type.Id, _cashier, _cashier, vm, item.Context);
                lock (Sync)
                {
                    item.Sum = processor != null ? 0 : sum ?? Math.Max(0, order.ResultSum - order.PaymentItems.Sum(p => p.Sum));
                    order.PaymentItems.Add(item);
                }
                try
                {
                    processor?.OnPaymentAdded(order, item, _cashier, this, _cashier, vm, item.Context);
                }
                catch
                {
                    lock (Sync) order.PaymentItems.Remove(item);
                    throw;
                }
            });
            lock (Sync) return item != null && Find(orderId).PaymentItems.Contains(item) ? item : null;
        }

        public bool DeletePayment(Guid orderId, IPaymentItem paymentItem, IViewManager vm) => Act(() =>
        {
            var item = (PaymentItem)paymentItem;
            ProcessorOf(item.Type)?.OnPaymentDeleting(Find(orderId), item, _cashier, this, _cashier, vm, item.Context);
            lock (Sync) Find(orderId).PaymentItems.Remove(item);
        });

        public bool PrintBill(Guid orderId) => Act(() =>
        {
            lock (Sync) Find(orderId).Status = OrderStatus.Bill;
            Show($"Пречек заказа #{Find(orderId).Number} на сумму {Find(orderId).ResultSum}");
        });

        /// <summary>Pays plug-in payments, runs the cheque task processors, prints the cheque and closes the order.</summary>
        public bool CloseOrder(Guid orderId, IViewManager vm) => Act(() =>
        {
            var order = Find(orderId);
            if (order.Status == OrderStatus.Closed)
                throw new PaymentActionFailedException($"Заказ #{order.Number} уже закрыт");
            if (order.Payments.Sum(p => p.Sum) < order.ResultSum)
                throw new PaymentActionFailedException($"Заказ #{order.Number} оплачен не полностью");
            foreach (var item in order.PaymentItems.ToList())
                ProcessorOf(item.Type)?.Pay(item.Sum, order, item, item.Id, _cashRegister, _cashier, this, _cashier, vm, item.Context);
            PrintCheque(order, false, vm);
            lock (Sync) order.Status = OrderStatus.Closed;
        });

        /// <summary>Refunds a closed order: ReturnPayment for plug-in payments, then the refund cheque.</summary>
        public bool Refund(Guid orderId, IViewManager vm) => Act(() =>
        {
            var order = Find(orderId);
            if (order.Status != OrderStatus.Closed)
                throw new PaymentActionFailedException($"Заказ #{order.Number} не закрыт");
            foreach (var item in order.PaymentItems.ToList())
                ProcessorOf(item.Type)?.ReturnPayment(item.Sum, orderId, item.Type.Id, item.Id, _cashRegister, _cashier, _cashier, vm, item.Context);
            PrintCheque(order, true, vm);
        });

        public bool ZReport(IViewManager vm) => Act(() =>
        {
            foreach (var processor in ChequeTaskProcessors)
                processor.AfterZReport(_cashRegister, new PostResult(), _cashier, vm);
            lock (Sync)
            {
                _pastOrders.AddRange(_orders.Where(o => o.CafeSessionId == _cafeSession.Id));
                _orders.RemoveAll(o => o.CafeSessionId == _cafeSession.Id);
                _cafeSession = new Entity { Number = _cafeSession.Number + 1 };
            }
            Show($"Z-отчет, открыта кассовая смена №{_cafeSession.Number}");
        });

        private void PrintCheque(Order order, bool isRefund, IViewManager vm)
        {
            _cashChequePrinting.OnNext(order.Id);
            var task = new ChequeTask
            {
                OrderId = order.Id,
                IsRefund = isRefund,
                Sales = order.ProductItems.Where(i => !i.Deleted).Select(i => new ChequeSale { Name = i.Product.Name, Sum = i.ResultSum }).ToList()
            };
            var text = new StringBuilder(isRefund ? "Чек возврата" : "Чек").AppendLine($" заказа #{order.Number}");
            foreach (var sale in task.Sales)
                text.AppendLine($"  {sale.Name} {sale.Sum}");
            text.AppendLine($"  Итого {order.ResultSum}");
            foreach (var payment in order.PaymentItems)
                text.AppendLine($"  {payment.Type.Name} {payment.Sum}");
            foreach (var processor in ChequeTaskProcessors)
            {
                var result = processor.BeforeDoCheckAction(task, _cashRegister, new CashRegisterChequeExtensions(), vm);
                foreach (var document in result?.AfterCheque ?? new List<Data.Print.Document>())
                    if (document.Markup != null)
                        text.Append(document.Markup.Value);
            }
            Show(text.ToString());
        }

        /// <summary>Runs an action of the cashier; an exception aborts it and is shown to the cashier.</summary>
        private bool Act(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                var inner = e is AggregateException a ? a.GetBaseException() : e;
                Error("Действие прервано", inner);
                Show("Ошибка: " + inner.Message);
                return false;
            }
        }

        private IPaymentProcessor ProcessorOf(IPaymentType type) =>
            PaymentSystems.FirstOrDefault(p => p.PaymentSystemKey == GetPaymentSystemKey(type));

        private Order Find(Guid orderId)
        {
            lock (Sync) return _orders.FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException($"Заказ {orderId} не найден");
        }

        #endregion

        #region IOperationService

        public ICredentials GetCredentials() => _cashier;
        public ICredentials GetDefaultCredentials() => _cashier;
        /// <summary>
        /// Any pin, even a wrong one, gives the single cashier here; iikoFront itself authenticates
        /// the user with that pin and fails when no user has it.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => _cashier;

        public IOrder GetOrderById(Guid orderId) => Find(orderId);

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (Sync) return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        public PastOrder GetPastOrder(Guid orderId)
        {
            lock (Sync)
            {
                var order = _pastOrders.First(o => o.Id == orderId);
                // CafeSessionNumber is always the current session number minus one, even for an
                // order from an older session; iikoFront gives the number of the session the order
                // actually belonged to.
                return new PastOrder { Id = order.Id, Number = order.Number, CafeSessionNumber = _cafeSession.Number - 1 };
            }
        }

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            lock (Sync)
            {
                var found = Find(order.Id);
                if (found.Status != OrderStatus.Bill)
                    throw new InvalidOperationException($"Заказ #{found.Number} не в статусе пречека");
                found.Status = OrderStatus.New;
            }
        }

        public IReadOnlyList<IClient> SearchClients(string value, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            lock (Sync)
                return _clients.Where(c => searchType == SearchType.ByCard ? c.CardNumber == value : c.PhoneList.Any(p => p.Value == value)).ToList();
        }

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber };
            client.PhoneList.AddRange(phones.Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }));
            lock (Sync) _clients.Add(client);
            return client;
        }

        public void ChangeClientPhones(List<PhoneDto> phones, IClient client, ICredentials credentials)
        {
            lock (Sync)
            {
                var found = (Client)GetClientById(client.Id);
                found.PhoneList.Clear();
                found.PhoneList.AddRange(phones.Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }));
            }
        }

        public IClient TryGetClientByPhone(string phone, ICredentials credentials)
        {
            lock (Sync) return _clients.FirstOrDefault(c => c.PhoneList.Any(p => p.Value == phone));
        }

        public IClient GetClientById(Guid clientId)
        {
            lock (Sync) return _clients.FirstOrDefault(c => c.Id == clientId) ?? throw new InvalidOperationException($"Гость {clientId} не найден");
        }

        public bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            lock (Sync)
            {
                var found = Find(order.Id);
                if (found.Customers.Contains(client.Id))
                    return false;
                found.Customers.Add(client.Id);
                return true;
            }
        }

        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).Customers.Remove(client.Id);
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).ExternalData[key] = value;
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (Sync)
            {
                var found = _orders.Concat(_pastOrders).FirstOrDefault(o => o.Id == order.Id);
                return found != null && found.ExternalData.TryGetValue(key, out var value) ? value : null;
            }
        }

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).ExternalData.Remove(key);
        }

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => Catalog.DiscountTypes;

        public IDiscountType GetDiscountTypeById(Guid id) =>
            TryGetDiscountTypeById(id) ?? throw new InvalidOperationException($"Тип скидки {id} не найден");

        public IDiscountType TryGetDiscountTypeById(Guid id) => Catalog.DiscountTypes.FirstOrDefault(d => d.Id == id);

        public void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).DiscountItems.Add(new DiscountItem { DiscountType = discountType });
        }

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).DiscountItems.Add(new DiscountItem { DiscountType = discountType, FlexibleSum = sum });
        }

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).DiscountItems.Remove((DiscountItem)discount);
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<(IDiscountType type, IOrderStub order)> Discounts = new List<(IDiscountType, IOrderStub)>();
            public void AddDiscount(IDiscountType discountType, IOrderStub order) => Discounts.Add((discountType, order));
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            foreach (var (type, order) in ((EditSession)session).Discounts)
                AddDiscount(type, (IOrder)order, credentials);
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Catalog.PaymentTypes;

        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemKey;

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var item = new PaymentItem { Sum = sum, Type = paymentType };
            lock (Sync) Find(order.Id).PaymentItems.Add(item);
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? secondSum, decimal? thirdSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).PaymentItems.First(p => p.Id == paymentItem.Id).Sum = sum;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            lock (Sync) Find(order.Id).PaymentItems.RemoveAll(p => p.Id == paymentItem.Id);
        }

        public ITerminal GetHostTerminal() => Catalog.Terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => Catalog.TerminalsGroup;

        /// <summary>
        /// The cash register argument is ignored, and the one current session is returned for any
        /// register.
        /// </summary>
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => _cafeSession;

        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => Show($"[{source}] {message}");

        public void AddWarningMessage(string message, string source, TimeSpan? timeout = null) => Show($"Внимание [{source}] {message}");

        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Show($"Ошибка [{source}] {message}");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => Register(_paymentSystems, paymentProcessor);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => Register(_chequeTaskProcessors, chequeTaskProcessor);

        private static IDisposable Register<T>(List<T> list, T item)
        {
            lock (Sync) list.Add(item);
            return Disposable.Create(() => { lock (Sync) list.Remove(item); });
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            lock (Sync) _buttons[caption] = callback;
            return Disposable.Create(() => { lock (Sync) _buttons.Remove(caption); });
        }

        #endregion

        #region INotificationService, ILog, IIntegrationService

        public IObservable<Guid> CashChequePrinting => _cashChequePrinting;
        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _toPaymentScreen;
        public IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> NavigatingFromPaymentScreen => _fromPaymentScreen;

        public string LogPath => Path.Combine(_dataDir, "plugin.log");

        private void Write(string level, string message)
        {
            lock (_dataDir) File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, object arg) => Write("INFO", string.Format(format, arg));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        public string GetConfigsDirectoryPath() => Path.Combine(_dataDir, "configs");
        public string GetDataStorageDirectoryPath() => Path.Combine(_dataDir, "data");

        #endregion
    }
}
