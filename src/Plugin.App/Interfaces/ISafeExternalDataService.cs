using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Чтение доп. данных заказа без исключений
/// </summary>
public interface ISafeExternalDataService
{
    /// <summary>
    /// Значение по ключу; null, если его нет или его не удалось прочитать
    /// </summary>
    string GetExternalData(IOrder order, string key);
}
