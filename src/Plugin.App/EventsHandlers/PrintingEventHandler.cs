/*
 * Hooks the loyalty program into bill printing through four notifications. Before a bill, the
 * commented product is removed and payments are synced with the loyalty service. When a bill is
 * cancelled, the commented product is put back for orders with guest data. While the bill cheque
 * prints, a block of loyalty lines is built for the footer, and before a cheque, payments are
 * logged. All four check PluginDisabled first, and delivery orders are skipped in the before-bill
 * and cheque-printing paths.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Autofac;
using JetBrains.Annotations;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers;

[Precreation]
public class PrintingEventHandler : IEventsHandler
{
    private readonly ILoyaltySailPlayService _loyaltySailPlayService;
    private readonly IOperationService _operationService;
    private readonly IOrderProductCommentService _orderProductCommentService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    
    private readonly IOrderUserService _orderUserService;

    private readonly IAppCache _appCache;

    private readonly ILogger _logger;
    
    /// <summary>
    /// Collects the four subscriptions so Dispose releases them together.
    /// </summary>
    private readonly CompositeDisposable _disposable = new();

    public PrintingEventHandler(INotificationService notificationService, IOperationService operationService,
        IOrderProductCommentService orderProductCommentService, RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        IOrderUserService orderUserService, ILoyaltySailPlayService loyaltySailPlayService, IAppCache appCache, ILogger logger)
    {
        _loyaltySailPlayService = loyaltySailPlayService;
        _orderUserService = orderUserService;
        _orderProductCommentService = orderProductCommentService;
        _configurationService = configurationService;
        
        _operationService = operationService;
        _appCache = appCache;
        _logger = logger;
        
        notificationService.BeforeOrderBill
            .Subscribe(BeforeOrderBill)
            .DisposeWith(_disposable);
        
        notificationService.BillChequePrinting
            .Subscribe(BillChequePrinting)
            .DisposeWith(_disposable);

        notificationService.OrderBillCancelled
            .Subscribe(OrderBillCancelled)
            .DisposeWith(_disposable);
        
        notificationService.BeforeDoCheque
            .Subscribe(LogPayments)
            .DisposeWith(_disposable);
    }

    public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

    private void LogPayments((IOrder order, IOperationService operationService, IViewManager viewManager) args)
    {
        if (_configurationService.Get().PluginDisabled)
            return;

        // The @ in @Payments asks Serilog to destructure the payment collection rather than log
        // its ToString.
        _logger.Information("Order {Number}:{Id}, payment types: {@Payments}", args.order.Number, args.order.Id, args.order.Payments);
    }

    private void OrderBillCancelled((IOrder order, Resto.Front.Api.Data.Security.IUser user) args)
    {
        if (_configurationService.Get().PluginDisabled)
            return;
        
        // A null result means no guest data, and the order is left unchanged.
        var userData = _orderUserService.GetUserData(args.order, false);
        if (userData != null)
            _orderProductCommentService.AddCommentedProductToOrder(_operationService, args.order, userData);
    }

    private void BeforeOrderBill((IOrder order, Resto.Front.Api.Data.Security.IUser user,
        IOperationService operationService, IViewManager viewManager) args)
    {
        if (_configurationService.Get().PluginDisabled)
            return;
        
        if (args.order is IDeliveryOrder)
            return;

        // Substring(1) strips the leading "I" from the interface name, so the cached value must
        // equal "OrderPayScreen" for this early return.
        if (_appCache.Get<string>("current-iiko-screen") == nameof(IOrderPayScreen).Substring(1))
        {
            // Предчек печатается в этом моменте при нажатии кнопки оплаты на окне выбора способа оплаты. 
            // В этом случае переносить заказ в чек не нужно.
            return;
        }
        _logger.Debug("Заказ {Number} начал переводиться в пречек", args.order.Number);
        // The commented product is removed before payments are synced; OrderBillCancelled re-adds
        // it if the bill is cancelled.
        _orderProductCommentService.DeleteCommentedProductFromOrder(args.order, args.operationService);
        _loyaltySailPlayService.AddOrUpdatePayments(args.order, args.operationService);
    }

    /// <summary>
    ///     Добавление начисление и списания бонусов в чек
    /// </summary>
    private BillCheque BillChequePrinting(Guid orderId)
    {
        // An empty BillCheque adds nothing to the printed bill.
        if (_configurationService.Get().PluginDisabled)
            return new BillCheque();

        _logger.Information("Printing bill for order {Id}", orderId);
        
        var order = _operationService.GetOrderById(orderId);

        if (order is IDeliveryOrder)
            return new BillCheque();
        
        var newBill = new XElement("left");

        var provisionalPoints = _loyaltySailPlayService.GetProvisionalPoints(order);
        var estimatedDiscount = _loyaltySailPlayService.GetEstimatedDiscount(order);
        var prepaid = order.WasPrepaid ? order.ProcessedPaymentsSum : decimal.Zero;
        // Example: a ResultSum of 1000, 100 provisional points, a 50 estimated discount and
        // nothing prepaid gives 850; the prepaid sum counts only when WasPrepaid is set.
        var calcResultSum = order.ResultSum - provisionalPoints - estimatedDiscount - prepaid;

        
        // 3000 is passed as the last argument, from TimeSpan.FromSeconds(3).
        var calc = LoyaltyService.GetCalc(order, false, (int) TimeSpan.FromSeconds(3).TotalMilliseconds);
        
        // The accrual line needs a customer on the order and a calc result; a null Cart or
        // TotalPoints fails the pattern just as zero does.
        if (order.CustomerIds.FirstOrDefault() != default && calc != null)
        {
            if (calc.Cart?.TotalPoints is > decimal.Zero)
            {
                newBill.Add(new XElement("pair",
                    new XAttribute("left", "Будет накоплено бонусов:"), new XAttribute("right", $"{calc.Cart.TotalPoints}")));
            }
        }
        
        // The deduction, discount and total lines print together whenever points or discount is
        // positive; the prepayment line is added only when something was prepaid.
        if (provisionalPoints > decimal.Zero || estimatedDiscount > decimal.Zero)
        {
            newBill.Add(new XElement("pair", new XAttribute("left", "Будет списано бонусов:"), new XAttribute("right", $"{provisionalPoints}")));
            newBill.Add(new XElement("pair", new XAttribute("left", "Скидка SailPlay:"), new XAttribute("right", $"{estimatedDiscount}")));
            if (prepaid > 0)
                newBill.Add(new XElement("pair",
                    new XAttribute("left", "Предоплата:"), new XAttribute("right", $"{prepaid}")));

            newBill.Add(new XElement("pair",
                new XAttribute("left", "ИТОГО с учетом программы лояльности:"), new XAttribute("right", $"{calcResultSum}")));
        }
        else
        {
            _logger.Information("No bonuses were printed for order {Id} bill", orderId);
        }

        // Appended in both branches, so even a bill without loyalty lines gets this element.
        newBill.Add(new XElement("np"));

        return new BillCheque {BeforeFooter = newBill};
    }

    public void Dispose()
    {
        _disposable?.Dispose();
    }
}
