using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions.SailPlay;

public static class SailPlayExtensions
{
    /// <summary>
    /// Ключ доп. данных, в котором хранится способ идентификации гостя
    /// </summary>
    public const string CheckInTypeKey = "sailplay.checkintype";

    /// <summary>
    /// Корзина SailPlay: цена позиции - ее сумма в заказе
    /// </summary>
    public static List<CartPosition> GetCart(this IEnumerable<IOrderProductItem> items) =>
        items.Select((item, index) => new CartPosition
        {
            Num = index + 1,
            Sku = item.Product.Sku,
            Quantity = item.Amount,
            Price = item.Sum
        }).ToList();

    public static IEnumerable<IProduct> GetProducts(this IEnumerable<IOrderProductItem> items) =>
        items.Select(item => item.Product);

    /// <summary>
    /// Сохраненный способ идентификации, иначе карта, если она есть, затем телефон
    /// </summary>
    public static CheckInType GetCheckinType(this IOrder order, string phone, string card,
        ISafeExternalDataService externalDataService, ILogger logger)
    {
        var checkInType = Enum.TryParse(externalDataService.GetExternalData(order, CheckInTypeKey), out CheckInType stored)
            ? stored
            : !string.IsNullOrEmpty(card) ? CheckInType.Card
            : !string.IsNullOrEmpty(phone) ? CheckInType.Phone
            : CheckInType.Unknown;

        logger.Debug("Order {Number}: check-in type {CheckInType}", order.Number, checkInType);
        return checkInType;
    }
}
