/*
 * Lets the cashier pick one modifier for a dish being added. Picking one adds a single portion of
 * the dish with that modifier in one edit session, submits it with the product's credentials,
 * posts a notification and steps back on the router. Any exception in that chain becomes a host
 * error message rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Модель представления выбора модификатора добавляемого блюда
/// </summary>
public class ModifiersViewModel : ReactiveObject, IRoutableViewModel
{
    private readonly AddProductItem _product;

    public ModifiersViewModel(IScreen screen, AddProductItem product, IReadOnlyList<IProduct> modifiers)
    {
        HostScreen = screen;
        _product = product;
        Modifiers = modifiers;

        AddCommand = ReactiveCommand.Create<IProduct>(AddProduct);
        // Once an exception ends AddProduct, the notification and the back-navigation after the
        // failing step do not run.
        AddCommand.ThrownExceptions.Subscribe(_ => _product.OperationService.AddErrorMessage("Не удалось добавить позицию."));
    }

    /// <inheritdoc />
    public string UrlPathSegment => "ModifiersView";

    /// <inheritdoc />
    public IScreen HostScreen { get; }

    public string Title => $"Модификатор для блюда '{_product.Name}'";

    public IReadOnlyList<IProduct> Modifiers { get; }

    /// <summary>
    /// Команда добавления блюда с выбранным модификатором
    /// </summary>
    public ReactiveCommand<IProduct, Unit> AddCommand { get; }

    private void AddProduct(IProduct modifier)
    {
        var operationService = _product.OperationService;
        // The order is re-read by id through the same operation service, so the session edits the
        // order's current state.
        var order = operationService.GetOrderById(_product.Order.Id);
        var session = operationService.CreateEditSession();
        // Amount is fixed at 1. The dish goes to the order's first guest, or to no guest (null)
        // when the order has none.
        var item = session.AddOrderProductItem(1, operationService.GetProductById(_product.Id), order,
            order.Guests.FirstOrDefault(), null, OrderItemCourse.Undefined);
        session.AddOrderModifierItem(modifier, item, order);
        operationService.SubmitChanges(_product.Credentials, session);
        operationService.AddNotificationMessage($"Блюдо '{_product.Name}' было добавлено.");
        HostScreen.Router.NavigateBack.Execute().Subscribe();
    }
}
