/*
 * Builds the extra SailPlay purchase attributes from the order's check-in-by-hand external value.
 * The result holds one checkin_by_hand pair when that value is present, and is an empty dictionary
 * otherwise.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Services;

/// <summary>
/// Доп. атрибуты покупки SailPlay
/// </summary>
public sealed class SailPlayAttributesService : ISailPlayAttributesService
{
    private readonly ISafeExternalDataService _externalDataService;

    public SailPlayAttributesService([NotNull] ISafeExternalDataService externalDataService) =>
        _externalDataService = externalDataService;

    public Dictionary<string, string> GetOrderAttributes(IOrder order)
    {
        var checkInByHand = _externalDataService.GetExternalData(order, OrderExtensions.CheckInByHandKey);
        // Only null counts as absent: an empty string is still sent as the attribute's value.
        return checkInByHand == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string> { ["checkin_by_hand"] = checkInByHand };
    }
}
