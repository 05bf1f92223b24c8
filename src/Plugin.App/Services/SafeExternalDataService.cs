/*
 * Reads one external-data value of an order by key through the host and turns any exception from
 * that read into a logged warning and a null result. Callers therefore get null both when the read
 * fails and when the read itself gives null.
 */
using System;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
/// Чтение доп. данных заказа без исключений
/// </summary>
public sealed class SafeExternalDataService : ISafeExternalDataService
{
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;

    public SafeExternalDataService([NotNull] IOperationService operationService, [NotNull] ILogger logger)
    {
        _operationService = operationService;
        _logger = logger;
    }

    public string GetExternalData(IOrder order, string key)
    {
        try
        {
            return _operationService.TryGetOrderExternalDataByKey(order, key);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to read external data {Key} of order {Id}: {ErMsg}", key, order.Id, ex.Message);
            // Null is also the no-value result, so SailPlayAttributesService leaves the
            // checkin_by_hand attribute out when the read fails.
            return null;
        }
    }
}
