using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Extensions;

public static class OrderExtensions
{
    /// <summary>
    /// Ключ доп. данных: гость добавлен к заказу вручную
    /// </summary>
    public const string CheckInByHandKey = "sailplay.checkinbyhand";

    /// <summary>
    /// Запоминает в заказе, добавлен ли гость вручную
    /// </summary>
    public static void SetCheckInByHand(this IOrder order, bool byHand, IOperationService operationService,
        ICredentials credentials, ILogger logger)
    {
        try
        {
            operationService.AddOrderExternalData(CheckInByHandKey, byHand.ToString(), false, order, credentials);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Не удалось сохранить способ идентификации в заказе {Number}: {ErMsg}", order.Number, ex.Message);
        }
    }
}
