using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Гость заказа
/// </summary>
public interface IOrderUserService
{
    /// <summary>
    /// Делает гостя SailPlay гостем заказа и запоминает способ идентификации
    /// </summary>
    void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService);

    bool OrderHasClient(IOrder order, IOperationService operationService);

    UserData GetUserData(IOrder order, bool forceUpdate);

    string GetUserPhone(IOrder order);

    string GetUserCard(IOrder order);
}
