/*
 * Contract for the loyalty calculations on an order. It covers syncing the SailPlay payments,
 * keeping provisional points per order, previewing the discount and the maximum points, reading
 * preferences, checking promocodes, and sending or deleting the order's purchase. Several methods
 * return nullable results, so callers must handle a missing response.
 */
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Models.SailPlay;
using Plugin.App.Services.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Сервис для расчетов лояльности
/// </summary>
public interface ILoyaltySailPlayService
{
    void AddOrUpdatePayments(IOrder order, IOperationService operationService);

    void AddProvisionalPoints(decimal points, IOrder order);

    decimal GetProvisionalPoints(IOrder order);

    void ClearProvisionalPoints(IOrder order);

    List<PreferenceItem>? GetPreference(KeyValuePair<UserIdParam, object> userIdParam);

    CalcData? GetCalc(IOrder order, bool includeWriteOff = false, int? forceRequestTimeout = null);

    decimal GetEstimatedDiscount(IOrder order);

    decimal GetPointsMax(IOrder order);

    LoyaltySailPlayService.PromocodeStatus CheckPromocode(string promocode, string? phone = null);

    DeletedPurchaseResponceContent? DeleteOrder(IOrder order);

    PurchaseResponceContent? SendOrder(IOrder order);
}
