/*
 * Contract for reading an order's coupon codes and adding a coupon through the given operation
 * service.
 */
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Купоны (промокоды) заказа
/// </summary>
public interface IOrderCouponService
{
    IEnumerable<string> GetCoupons(IOrder order);

    string AddCoupon(IOrder order, string coupon, IOperationService operationService);
}
