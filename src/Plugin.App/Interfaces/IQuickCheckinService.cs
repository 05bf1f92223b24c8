using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

/// <summary>
/// Быстрая идентификация гостя по коду SailPlay
/// </summary>
public interface IQuickCheckinService
{
    /// <summary>
    /// Добавляет гостя кода к заказу и открывает лояльность; false, если это не код быстрой идентификации
    /// </summary>
    bool TryHandleAndNavigate(string value, IOrder order, IViewManager viewManager, IOperationService operationService, IScreen screen);
}
