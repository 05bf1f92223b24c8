using System;
using Plugin.App.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Models.SailPlay;

/// <summary>
/// Блюдо, которое кнопка добавляет в заказ
/// </summary>
public class AddProductItem
{
    /// <summary>
    /// Идентификатор блюда iiko
    /// </summary>
    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Order, services, screen and credentials travel with the dish so the button can add it to
    /// this order by itself.
    /// </summary>
    public IOrder Order { get; set; }

    public IOperationService OperationService { get; set; }

    public IViewService ViewService { get; set; }

    public IScreen Screen { get; set; }

    public ICredentials Credentials { get; set; }
}
