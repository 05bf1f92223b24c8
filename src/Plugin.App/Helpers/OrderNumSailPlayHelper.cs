using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers;

public static class OrderNumSailPlayHelper
{
    /// <summary>
    /// Номер покупки SailPlay, уникальный для заказа
    /// </summary>
    public static string GetOrderNum(this IOrder order) => $"{order.Number}-{order.Id:N}";
}
