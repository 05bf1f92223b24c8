using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Доп. атрибуты покупки SailPlay
/// </summary>
public interface ISailPlayAttributesService
{
    Dictionary<string, string> GetOrderAttributes(IOrder order);
}
