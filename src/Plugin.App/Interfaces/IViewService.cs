using System;
using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

/// <summary>
/// Окна и экраны плагина
/// </summary>
public interface IViewService
{
    /// <summary>
    /// Окно выбора действия; ждет его закрытия и пробрасывает ошибку, переданную моделью
    /// </summary>
    void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order);

    /// <summary>
    /// Лояльность в окне screen или в новом окне, если screen не задан
    /// </summary>
    void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions options);

    void NavigateToLoyalty(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order);

    void NavigateToGuestCheckin(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);

    void NavigateToRegistrationDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);

    void NavigateToNewCardDialog(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);

    void NavigateToAnonymousPromocode(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order);

    void NavigateToModifyChangeDialog(IScreen screen, AddProductItem product, IReadOnlyList<IProduct> modifiers);

    void ShowSailPlayConfigurator(IViewManager viewManager);
}
