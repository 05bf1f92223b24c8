/*
 * Builds the loyalty screen for an order's guest once, in the constructor: the guest line, the
 * points limit, the points already applied, and one add-dish button for each guest preference
 * whose alias matches an iiko product SKU. Applying points stores the entered amount and then
 * reads back what the service holds. The pay command closes the hosting window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Модель представления лояльности гостя заказа
/// </summary>
public class LoyaltyViewModel : ReactiveObject, IRoutableViewModel
{
    public LoyaltyViewModel(IScreen screen, IOrder order, IOperationService operationService,
        ILoyaltySailPlayService loyaltyService, IOrderUserService orderUserService, IViewService viewService,
        ICredentials credentials)
    {
        HostScreen = screen;

        var guest = orderUserService.GetUserData(order, true);
        // The null-conditional reads keep this line working when no guest is found; the text then
        // holds only spaces and an empty balance.
        Guest = $"{guest?.Name} {guest?.Phone} {guest?.Card}, баланс: {guest?.Points}";
        PointsMax = loyaltyService.GetPointsMax(order);
        Points = loyaltyService.GetProvisionalPoints(order);

        var phone = orderUserService.GetUserPhone(order);
        // The phone is preferred; a null or empty phone falls back to the card, which may itself
        // be empty.
        var userId = string.IsNullOrEmpty(phone)
            ? new KeyValuePair<UserIdParam, object>(UserIdParam.Card, orderUserService.GetUserCard(order))
            : new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
        // A null preference list is treated as empty, and GetAllProducts is called for each
        // preference, with the first product of matching SKU winning. For example, three
        // preferences of which only one alias matches a product give one button.
        Preferences = (loyaltyService.GetPreference(userId) ?? new List<PreferenceItem>())
            .Select(preference => (preference, product: operationService.GetAllProducts().FirstOrDefault(p => p.Sku == preference.Alias)))
            .Where(item => item.product != null)
            .Select(item => new AddProductItem
            {
                Id = item.product.Id,
                Name = $"{item.preference.Name} ({item.preference.PromoCode})",
                Order = order,
                OperationService = operationService,
                ViewService = viewService,
                Screen = screen,
                Credentials = credentials
            })
            .ToList();

        ApplyPointsCommand = ReactiveCommand.Create(() =>
        {
            loyaltyService.AddProvisionalPoints(Points, order);
            // Reading the points back makes the field show the amount the service kept, not the
            // amount that was typed.
            Points = loyaltyService.GetProvisionalPoints(order);
        });
        // A failure only shows an iiko error message; Points then keeps the typed value, because
        // the read-back is skipped.
        ApplyPointsCommand.ThrownExceptions.Subscribe(_ => operationService.AddErrorMessage("Не удалось применить баллы."));
        // The window closes only when the host is an AppRouterScreen; on any other screen the
        // command does nothing.
        ToPayCommand = ReactiveCommand.Create(() => { (HostScreen as AppRouterScreen)?.View.Close(); });
    }

    /// <inheritdoc />
    public string UrlPathSegment => "LoyaltyView";

    /// <inheritdoc />
    public IScreen HostScreen { get; }

    /// <summary>
    /// Гость и его баланс
    /// </summary>
    public string Guest { get; }

    /// <summary>
    /// Сколько баллов можно списать
    /// </summary>
    public decimal PointsMax { get; }

    /// <summary>
    /// Баллы к списанию
    /// </summary>
    [Reactive]
    public decimal Points { get; set; }

    /// <summary>
    /// Предпочтения гостя: блюда, которые можно добавить в заказ
    /// </summary>
    public List<AddProductItem> Preferences { get; }

    public ReactiveCommand<Unit, Unit> ApplyPointsCommand { get; }

    /// <summary>
    /// Команда перехода к оплате
    /// </summary>
    public ReactiveCommand<Unit, Unit> ToPayCommand { get; }
}
