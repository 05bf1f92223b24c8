/*
 * Keeps at most one product with the SKU Article in an order, with the guest's phone in its
 * comment, or the card when there is no phone. Both methods re-read the order by Id before they
 * look at its items. Changes are collected in an edit session and take effect only when
 * SubmitChanges is called with the shared credentials.
 */
using System.Linq;
using Clients.SailPlay.Models;
using JetBrains.Annotations;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Services;

/// <summary>
/// Блюдо, которое показывает в заказе телефон или карту гостя в своем комментарии
/// </summary>
public sealed class OrderProductCommentService : IOrderProductCommentService
{
    /// <summary>
    /// Артикул блюда с комментарием
    /// </summary>
    private const string Article = "13579024680135790123";

    private readonly ICredentials _credentials;

    public OrderProductCommentService([NotNull] ICredentials credentials) => _credentials = credentials;

    public void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData)
    {
        // The order is re-read, so an item added since the caller's snapshot still counts and no
        // second item is added.
        order = operationService.GetOrderById(order.Id);
        if (order.Items.GetProducts().Any(product => product.Sku == Article))
            return;

        var editSession = operationService.CreateEditSession();
        // First throws if the menu has no product with the Article SKU. The item goes to the
        // order's first guest, or to null when the order has no guests.
        var item = editSession.AddOrderProductItem(1, operationService.GetAllProducts().First(product => product.Sku == Article),
            order, order.Guests.FirstOrDefault(), null, OrderItemCourse.Undefined);
        editSession.ChangeOrderItemComment(string.IsNullOrEmpty(userData.Phone) ? userData.Card : userData.Phone, item, order);
        operationService.SubmitChanges(_credentials, editSession);
    }

    public void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService)
    {
        order = operationService.GetOrderById(order.Id);
        // The matching items are copied into a list before the edit session is built. Every
        // matching item is deleted, and when there are none, no session is created.
        var items = order.Items.Where(item => item.Product.Sku == Article).ToList();
        if (!items.Any())
            return;

        var editSession = operationService.CreateEditSession();
        items.ForEach(item => editSession.DeleteOrderItem(item, order));
        operationService.SubmitChanges(_credentials, editSession);
    }
}
