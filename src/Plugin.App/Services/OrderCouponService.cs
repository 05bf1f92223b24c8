/*
 * Keeps an order's coupon codes as a single comma-separated string in the order's external data
 * under CouponsKey. Reads go through the external data service, and writes go through the
 * operation service that the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Services;

/// <summary>
/// Купоны заказа, хранятся в его доп. данных
/// </summary>
public sealed class OrderCouponService : IOrderCouponService
{
    private const string CouponsKey = "sailplay.coupons";

    private readonly ISafeExternalDataService _externalDataService;
    private readonly ICredentials _credentials;

    public OrderCouponService([NotNull] ISafeExternalDataService externalDataService, [NotNull] ICredentials credentials)
    {
        _externalDataService = externalDataService;
        _credentials = credentials;
    }

    /// <summary>
    /// A missing value gives an empty list, and empty entries are dropped, so "A,,B" reads as A and
    /// B.
    /// </summary>
    public IEnumerable<string> GetCoupons(IOrder order) =>
        (_externalDataService.GetExternalData(order, CouponsKey) ?? string.Empty)
        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

    public string AddCoupon(IOrder order, string coupon, IOperationService operationService)
    {
        // Union keeps the existing order and removes duplicates. If "SALE10" is stored and
        // "COFFEE" is added, the result is "SALE10,COFFEE", and adding "SALE10" again leaves the
        // stored value unchanged.
        operationService.AddOrderExternalData(CouponsKey, string.Join(",", GetCoupons(order).Union(new[] { coupon })),
            false, order, _credentials);
        return coupon;
    }
}
