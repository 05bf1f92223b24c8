using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces;

/// <summary>
/// Платежи SailPlay в заказе
/// </summary>
public interface IOrderPaymentService
{
    IPaymentType GetPointPaymentType();

    IPaymentType GetDiscountPaymentType();

    /// <summary>
    /// Сумма оплаты баллами в заказе
    /// </summary>
    decimal GetPointsCount(IOrder order);

    /// <summary>
    /// Сумма оплаты скидкой SailPlay в заказе
    /// </summary>
    decimal GetDiscountCount(IOrder order);
}
