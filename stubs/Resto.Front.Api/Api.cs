// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the services and notifications
// the host hands to a plug-in. FrontHost.cs implements them in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>A plug-in: built by the host with its services, disposed when the host stops it.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool onlyOpen);
        IReadOnlyDictionary<string, string> GetOrderExternalData(IOrder order);
        ITerminal GetHostTerminal();
        IClient GetClientById(Guid clientId);
        IReadOnlyList<IClient> SearchClients(string phoneOrCard);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IProduct> GetAllProducts();
        IProduct GetProductById(Guid productId);
        IReadOnlyList<IProduct> GetGroupModifiers(IProduct product);
        ICredentials GetDefaultCredentials();
        /// <summary>Null when no user has this PIN.</summary>
        ICredentials AuthenticateByPin(string pin);
        bool CheckPermission(ICredentials credentials, string permissionCode);
        void AddErrorMessage(string message);
        void AddWarningMessage(string message);
        void AddNotificationMessage(string message);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);
    }

    public interface INotificationService
    {
        /// <summary>A handler returns true when it handled the barcode.</summary>
        HandlerList<(string barcode, IOrder order, IOperationService operationService, IViewManager viewManager), bool> OrderEditBarcodeScanned { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, Guid removalTypeId, IUser user)> OrderStorned { get; }
        /// <summary>A handler that throws stops the bill.</summary>
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
        /// <summary>The host prints what every handler returns.</summary>
        HandlerList<Guid, BillCheque> BillChequePrinting { get; }
        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
        IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; }
        IObservable<IFrontScreen> ScreenChanged { get; }
    }

    /// <summary>Notification whose handlers return a result to the host.</summary>
    public sealed class HandlerList<TArg, TResult>
    {
        private readonly List<Func<TArg, TResult>> _handlers = new();

        public IDisposable Subscribe(Func<TArg, TResult> handler)
        {
            lock (_handlers)
                _handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        public List<TResult> Raise(TArg arg)
        {
            List<Func<TArg, TResult>> handlers;
            lock (_handlers)
                handlers = _handlers.ToList();
            return handlers.Select(handler => handler(arg)).ToList();
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IOrder TryGetOrderById(this IOperationService operationService, Guid orderId)
        {
            try
            {
                return operationService.GetOrderById(orderId);
            }
            catch (EntityNotFoundException)
            {
                return null;
            }
        }

        public static string TryGetOrderExternalDataByKey(this IOperationService operationService, IOrder order, string key) =>
            operationService.GetOrderExternalData(order).TryGetValue(key, out var value) ? value : null;
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message)
        {
        }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        /// <summary>Asks the user on the keypad; returns what was typed.</summary>
        string ShowKeypadDialog(string message);
    }

    public interface IReceiptPrinter
    {
    }

    /// <summary>A screen of the host.</summary>
    public interface IFrontScreen
    {
    }

    public interface IOrderPayScreen : IFrontScreen
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Stubs;

    /// <summary>Changes that the host applies together on SubmitChanges.</summary>
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal tips, decimal change, IPaymentItem paymentItem, IOrder order);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, OrderItemCourse course);
        void AddOrderModifierItem(IProduct modifier, IOrderProductItemStub productItem, IOrder order);
        void ChangeOrderItemComment(string comment, IOrderProductItemStub productItem, IOrder order);
        void DeleteOrderItem(IOrderProductItem productItem, IOrder order);
        IClient CreateClient(string name, string phone, string cardNumber);
        void AddClientToOrder(IClient client, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An order item that exists once the session is submitted.</summary>
    public interface IOrderProductItemStub
    {
    }
}
