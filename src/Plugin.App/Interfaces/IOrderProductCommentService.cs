using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

/// <summary>
/// Блюдо с телефоном или картой гостя в комментарии
/// </summary>
public interface IOrderProductCommentService
{
    void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData);

    void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService);
}
