// Stand-in for the iikoFront host program: an in-memory point of sale that implements the
// plug-in API. It keeps orders, menu, payment types, clients and users, applies edit sessions
// on SubmitChanges and raises the notifications of the actions that its user takes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public sealed class FrontHost : IOperationService, INotificationService, IViewManager, IReceiptPrinter
    {
        private readonly object _sync = new();
        private readonly List<Order> _orders = new();
        private readonly List<Client> _clients = new();
        private readonly List<KeyValuePair<string, Action<IOrder>>> _buttons = new();
        private readonly Terminal _terminal = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private readonly Subject<(IOrder, Guid, IUser)> _orderStorned = new();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new();
        private readonly Subject<(IOrder, IUser)> _orderBillCancelled = new();
        private readonly Subject<(IOrder, IOperationService, IViewManager)> _beforeDoCheque = new();
        private readonly Subject<IFrontScreen> _screenChanged = new();
        private int _lastNumber;

        public List<Product> Products { get; } = new();
        public List<PaymentType> PaymentTypes { get; } = new();
        /// <summary>The first user works at the terminal; the plug-in acts under that user.</summary>
        public List<User> Users { get; } = new();
        /// <summary>What the host shows to the cashier.</summary>
        public ConcurrentQueue<string> Messages { get; } = new();
        /// <summary>Answers keypad dialogs: gets the question, returns what the user typed.</summary>
        public Func<string, string> Keypad { get; set; } = _ => null;

        public IOrder CreateOrder(bool delivery = false, string originName = null)
        {
            Order order;
            lock (_sync)
                _orders.Add(order = delivery ? new DeliveryOrder(++_lastNumber, _terminal.Id, originName) : new Order(++_lastNumber, _terminal.Id));
            _orderChanged.OnNext(new(EntityEventType.Created, order));
            return order;
        }

        public void AddProduct(IOrder order, IProduct product, decimal amount)
        {
            var session = CreateEditSession();
            session.AddOrderProductItem(amount, product, order, order.Guests[0], null, OrderItemCourse.Undefined);
            SubmitChanges(GetDefaultCredentials(), session);
        }

        /// <summary>A barcode scanned on the order's edit screen; true when a plug-in handled it.</summary>
        public bool ScanBarcode(IOrder order, string barcode) =>
            OrderEditBarcodeScanned.Raise((barcode, order, this, this)).Any(handled => handled);

        public bool PressButton(string caption, IOrder order)
        {
            Action<IOrder> press;
            lock (_buttons)
                press = _buttons.FirstOrDefault(button => button.Key == caption).Value;
            press?.Invoke(order);
            return press != null;
        }

        public IReadOnlyList<string> ButtonCaptions()
        {
            lock (_buttons)
                return _buttons.Select(button => button.Key).ToList();
        }

        /// <summary>Prints the bill; null when a plug-in stopped it.</summary>
        public IReadOnlyList<string> PrintBill(IOrder order)
        {
            try
            {
                _beforeOrderBill.OnNext((order, Users[0], this, this));
            }
            catch (Exception ex)
            {
                AddErrorMessage($"Пречек не напечатан: {ex.Message}");
                return null;
            }

            Change(order, o => o.Status = OrderStatus.Bill);
            var lines = order.Items.Select(i => $"{i.Product.Name} {i.Comment} x{i.Amount} = {i.Sum}").ToList();
            lines.Add($"Итого: {order.ResultSum}");
            lines.AddRange(order.Payments.Select(p => $"{p.Type.Name}: {p.Sum}"));
            lines.AddRange(BillChequePrinting.Raise(order.Id)
                .Where(cheque => cheque?.BeforeFooter != null)
                .SelectMany(cheque => cheque.BeforeFooter.Elements())
                .Select(e => $"{e.Attribute("left")?.Value} {e.Attribute("right")?.Value}".Trim()));
            return lines;
        }

        public void CancelBill(IOrder order)
        {
            Change(order, o => o.Status = OrderStatus.New);
            _orderBillCancelled.OnNext((order, Users[0]));
        }

        /// <summary>Pays what is left with the given payment type and closes the order.</summary>
        public void PayAndClose(IOrder order, IPaymentType paymentType)
        {
            _beforeDoCheque.OnNext((order, this, this));
            Change(order, o =>
            {
                var rest = o.ResultSum - o.PaymentItems.Sum(p => p.Sum);
                if (rest > 0)
                    o.PaymentItems.Add(new PaymentItem(paymentType, rest));
                o.PaymentItems.ForEach(p => p.Status = PaymentStatus.Processed);
                o.Status = OrderStatus.Closed;
            });
        }

        public void Annul(IOrder order)
        {
            Change(order, o => o.Status = OrderStatus.Deleted);
            _orderStorned.OnNext((order, Guid.NewGuid(), Users[0]));
        }

        public void ChangeScreen(IFrontScreen screen) => _screenChanged.OnNext(screen);

        public IOrder GetOrderById(Guid orderId)
        {
            lock (_sync)
                return _orders.FirstOrDefault(o => o.Id == orderId) ?? throw new EntityNotFoundException($"Заказ {orderId} не найден.");
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool onlyOpen)
        {
            lock (_sync)
                return _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted)
                                          && (!onlyOpen || o.Status is OrderStatus.New or OrderStatus.Bill)).ToList();
        }

        public IReadOnlyDictionary<string, string> GetOrderExternalData(IOrder order)
        {
            lock (_sync)
                return new Dictionary<string, string>(Find(order).ExternalData);
        }

        public ITerminal GetHostTerminal() => _terminal;

        public IClient GetClientById(Guid clientId)
        {
            lock (_sync)
                return _clients.FirstOrDefault(c => c.Id == clientId) ?? throw new EntityNotFoundException($"Гость {clientId} не найден.");
        }

        public IReadOnlyList<IClient> SearchClients(string phoneOrCard)
        {
            lock (_sync)
                return _clients.Where(c => c.CardNumber == phoneOrCard || c.Phones.Any(p => p.Value == phoneOrCard)).ToList();
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IReadOnlyList<IProduct> GetAllProducts() => Products;

        public IProduct GetProductById(Guid productId) =>
            Products.FirstOrDefault(p => p.Id == productId) ?? throw new EntityNotFoundException($"Блюдо {productId} не найдено.");

        public IReadOnlyList<IProduct> GetGroupModifiers(IProduct product) => ((Product)product).Modifiers;

        public ICredentials GetDefaultCredentials() => new Credentials(Users[0]);

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => u.Pin == pin);
            return user == null ? null : new Credentials(user);
        }

        public bool CheckPermission(ICredentials credentials, string permissionCode) =>
            ((Credentials)credentials).User.Permissions.Contains(permissionCode);

        public void AddErrorMessage(string message) => Messages.Enqueue($"Ошибка: {message}");

        public void AddWarningMessage(string message) => Messages.Enqueue($"Предупреждение: {message}");

        public void AddNotificationMessage(string message) => Messages.Enqueue($"Уведомление: {message}");

        public void ChangeProgressBarMessage(string message) => Messages.Enqueue($"Ожидание: {message}");

        public string ShowKeypadDialog(string message) => Keypad(message);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback) =>
            AddButton(caption, _ => callback((this, this)));

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback) =>
            AddButton(caption, order => callback((order, this, this)));

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            List<Order> changed;
            lock (_sync)
            {
                changed = session.Changes.Select(c => Find(c.Order)).Distinct().ToList();
                if (changed.Any(o => o.Status is OrderStatus.Closed or OrderStatus.Deleted))
                    throw new ConstraintViolationException("Закрытый заказ нельзя изменить.");
                _clients.AddRange(session.NewClients);
                foreach (var (order, change) in session.Changes)
                    change(Find(order));
            }

            changed.ForEach(o => _orderChanged.OnNext(new(EntityEventType.Update, o)));
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Change(order, o => o.PaymentItems.Remove((PaymentItem)paymentItem));

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials) =>
            Change(order, o => o.ExternalData[key] = value);

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) =>
            Change(order, o => o.ExternalData.Remove(key));

        public HandlerList<(string barcode, IOrder order, IOperationService operationService, IViewManager viewManager), bool> OrderEditBarcodeScanned { get; } = new();
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<(IOrder order, Guid removalTypeId, IUser user)> OrderStorned => _orderStorned;
        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => _beforeOrderBill;
        public HandlerList<Guid, BillCheque> BillChequePrinting { get; } = new();
        public IObservable<(IOrder order, IUser user)> OrderBillCancelled => _orderBillCancelled;
        public IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque => _beforeDoCheque;
        public IObservable<IFrontScreen> ScreenChanged => _screenChanged;

        private Order Find(IOrder order) => (Order)GetOrderById(order.Id);

        private void Change(IOrder order, Action<Order> change)
        {
            Order live;
            lock (_sync)
                change(live = Find(order));
            _orderChanged.OnNext(new(EntityEventType.Update, live));
        }

        private IDisposable AddButton(string caption, Action<IOrder> press)
        {
            var button = new KeyValuePair<string, Action<IOrder>>(caption, press);
            lock (_buttons)
                _buttons.Add(button);
            return Disposable.Create(() => { lock (_buttons) _buttons.Remove(button); });
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<Client> NewClients = new();
            public readonly List<(IOrder Order, Action<Order> Change)> Changes = new();

            public void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
            {
                if (paymentType == null)
                    throw new ArgumentNullException(nameof(paymentType));
                Changes.Add((order, o => o.PaymentItems.Add(new PaymentItem(paymentType, sum))));
            }

            public void ChangePaymentItemSum(decimal sum, decimal tips, decimal change, IPaymentItem paymentItem, IOrder order) =>
                Changes.Add((order, _ => ((PaymentItem)paymentItem).Sum = sum));

            public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, OrderItemCourse course)
            {
                var item = new OrderItem((Product)product, amount);
                Changes.Add((order, o => o.ItemList.Add(item)));
                return item;
            }

            public void AddOrderModifierItem(IProduct modifier, IOrderProductItemStub productItem, IOrder order) =>
                Changes.Add((order, _ => ((OrderItem)productItem).ModifierList.Add((Product)modifier)));

            public void ChangeOrderItemComment(string comment, IOrderProductItemStub productItem, IOrder order) =>
                Changes.Add((order, _ => ((OrderItem)productItem).Comment = comment));

            public void DeleteOrderItem(IOrderProductItem productItem, IOrder order) =>
                Changes.Add((order, o => o.ItemList.Remove((OrderItem)productItem)));

            public IClient CreateClient(string name, string phone, string cardNumber)
            {
                var client = new Client(name, phone, cardNumber);
                NewClients.Add(client);
                return client;
            }

            public void AddClientToOrder(IClient client, IOrder order) =>
                Changes.Add((order, o =>
                {
                    o.Customers.Remove(client.Id);
                    o.Customers.Insert(0, client.Id);
                }));
        }
    }

    public class Order : IOrder
    {
        internal readonly List<OrderItem> ItemList = new();
        internal readonly List<PaymentItem> PaymentItems = new();
        internal readonly List<Guid> Customers = new();
        internal readonly Dictionary<string, string> ExternalData = new();

        public Order(int number, Guid terminalId)
        {
            Number = number;
            LastChangedTerminalId = terminalId;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public OrderStatus Status { get; internal set; }
        public decimal FullSum => ItemList.Sum(i => i.Sum);
        /// <summary>
        /// In this stub ResultSum is just FullSum, with no discounts; in iikoFront the result sum
        /// takes the order's discounts and surcharges into account.
        /// </summary>
        public decimal ResultSum => FullSum;
        public bool WasPrepaid => Status != OrderStatus.Closed && ProcessedPaymentsSum > 0;
        public decimal ProcessedPaymentsSum => PaymentItems.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);
        public IReadOnlyList<Guid> CustomerIds => Customers;
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
        public IReadOnlyList<IOrderProductItem> Items => ItemList;
        /// <summary>
        /// In this stub each order has exactly one guest, fixed at creation; iikoFront lets guests
        /// be added to an order.
        /// </summary>
        public IReadOnlyList<IOrderGuestItem> Guests { get; } = new[] { new Guest() };
        /// <summary>
        /// In this stub this is set once from the creating terminal and never changes; in iikoFront
        /// it follows the terminal that last changed the order.
        /// </summary>
        public Guid LastChangedTerminalId { get; }
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryOrder(int number, Guid terminalId, string originName) : base(number, terminalId) => OriginName = originName;

        public string OriginName { get; }
    }

    public sealed class Guest : IOrderGuestItem
    {
    }

    public sealed class OrderItem : IOrderProductItem, IOrderProductItemStub
    {
        internal readonly List<Product> ModifierList = new();

        public OrderItem(Product product, decimal amount)
        {
            Product = product;
            Amount = amount;
        }

        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Sum => (Product.Price + ModifierList.Sum(m => m.Price)) * Amount;
        public string Comment { get; internal set; }
        public IReadOnlyList<IProduct> Modifiers => ModifierList;
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; internal set; }
        public PaymentStatus Status { get; internal set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name) => Name = name;

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
    }

    public sealed class Product : IProduct
    {
        public Product(string name, string sku, decimal price, params Product[] modifiers)
        {
            Name = name;
            Sku = sku;
            Price = price;
            Modifiers = modifiers;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public string Sku { get; }
        public decimal Price { get; }
        public IReadOnlyList<IProduct> Modifiers { get; }
    }

    public sealed class Client : IClient
    {
        public Client(string name, string phone, string cardNumber)
        {
            Name = name;
            Phones = string.IsNullOrEmpty(phone) ? Array.Empty<IPhone>() : new[] { new Phone(phone) };
            CardNumber = cardNumber;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public IReadOnlyList<IPhone> Phones { get; }
        public string CardNumber { get; }
    }

    public sealed class Phone : IPhone
    {
        public Phone(string value) => Value = value;

        public string Value { get; }
        /// <summary>
        /// In this stub IsMain is always true; in iikoFront it marks which of a client's phones is
        /// the main one.
        /// </summary>
        public bool IsMain => true;
    }

    public sealed class User : IUser
    {
        public User(string pin, params string[] permissions)
        {
            Pin = pin;
            Permissions = permissions;
        }

        public string Pin { get; }
        public string[] Permissions { get; }
    }

    public sealed class Credentials : ICredentials
    {
        public Credentials(User user) => User = user;

        public User User { get; }
    }

    public sealed class Terminal : ITerminal
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public sealed class OrderEditScreen : IFrontScreen
    {
    }

    public sealed class OrderPayScreen : IOrderPayScreen
    {
    }
}
