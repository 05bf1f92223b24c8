/*
 * Writes one log line comparing the discount and points passed in with the amounts actually paid
 * by the SailPlay discount and points payment types. The order is re-read by Id first, so the paid
 * amounts come from the order's current state and not from the snapshot the caller holds.
 */
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Helpers;

public static class LogHelper
{
    /// <summary>
    /// Логирование примененных к заказу скидки и баллов SailPlay
    /// </summary>
    public static void LogAppliedDiscounts(ILogger logger, IOperationService operationService,
        IOrderPaymentService paymentService, IOrder order, decimal discount, decimal points)
    {
        order = operationService.GetOrderById(order.Id);
        logger.Information(
            "Order {Number}:{Id} SailPlay discount: {Discount} (paid {DiscountPayment}), points: {Points} (paid {PointsPayment})",
            order.Number, order.Id, discount, paymentService.GetDiscountCount(order), points, paymentService.GetPointsCount(order));
    }
}
