/*
 * Opens the plug-in's WPF screens and wires each input dialog to the SailPlay and order services.
 * ShowWindow runs a new window on its own STA thread, blocks until the window closes and rethrows
 * that thread's exception on the caller. The NavigateTo methods instead push a view model onto an
 * already open screen's router. In each input dialog, the string its apply callback returns
 * becomes the status message, so bad input gives text rather than an exception. Successful
 * check-in and registration attach the guest to the order and move on to the loyalty screen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using Clients.SailPlay.Enums;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.App.Services.SailPlay;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.Services;

/// <summary>
/// Окна и экраны плагина
/// </summary>
public sealed class ViewService : IViewService
{
    /// <summary>
    /// Static, so the Splat view registrations in ShowScreen happen once per process rather than
    /// once per ViewService instance.
    /// </summary>
    private static bool _viewsRegistered;

    private readonly ILifetimeScope _scope;
    private readonly IValidateService _validateService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderUserService _orderUserService;
    private readonly ILoyaltySailPlayService _loyaltyService;
    private readonly IOrderCouponService _couponService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;

    public ViewService(
        [NotNull] ILifetimeScope scope,
        [NotNull] IValidateService validateService,
        [NotNull] ISailPlayUserService sailPlayUserService,
        [NotNull] IOrderUserService orderUserService,
        [NotNull] ILoyaltySailPlayService loyaltyService,
        [NotNull] IOrderCouponService couponService,
        [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        [NotNull] ICredentials credentials,
        [NotNull] ILogger logger)
    {
        _scope = scope;
        _validateService = validateService;
        _sailPlayUserService = sailPlayUserService;
        _orderUserService = orderUserService;
        _loyaltyService = loyaltyService;
        _couponService = couponService;
        _configurationService = configurationService;
        _credentials = credentials;
        _logger = logger;
    }

    public void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order)
    {
        // ActionChoiceViewModel reports errors through the callback below, and each call
        // overwrites the previous one. ShowWindow returns only after the window has closed, so the
        // last error reported is rethrown here on the caller's thread.
        Exception error = null;
        ShowWindow(screen => Navigate(screen, new ActionChoiceViewModel(_scope, operationService, viewManager, order, ex => error = ex, screen)));

        if (error != null)
            throw error;
    }

    public void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager,
        IOperationService operationService, WindowOptions options)
    {
        _logger.Information("Opening loyalty for order {Number} ({OpenKind})", order.Number, options.OpenKind);
        // With a screen already open, the loyalty view model is pushed onto its router. Without
        // one, a new blocking window opens, and this call returns only once that window is closed.
        if (screen != null)
        {
            NavigateToLoyalty(screen, viewManager, operationService, order);
            return;
        }

        ShowWindow(window => NavigateToLoyalty(window, viewManager, operationService, order));
    }

    public void NavigateToLoyalty(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order) =>
        Navigate(screen, new LoyaltyViewModel(screen, order, operationService, _loyaltyService, _orderUserService, this, _credentials));

    /// <summary>
    /// Идентификация гостя по телефону или карте, введенным вручную
    /// </summary>
    public void NavigateToGuestCheckin(IScreen screen, IViewManager viewManager, IOperationService operationService,
        IOrder order, Action<Exception> onError) =>
        Navigate(screen, new InputViewModel(screen, "Телефон или номер карты гостя", string.Empty, value =>
        {
            var byPhone = _validateService.Phone(value);
            // A value that passes the phone check is never tried as a card. Card validation splits
            // the configured range on '-' and takes its first and last numbers: for example,
            // "8-16" accepts 8 to 16 digits only.
            if (!byPhone && !_validateService.Card(value, _configurationService.Get().RangeCountCharCardNumber))
                return $"Значение '{value}' не было определено как телефон или карта.";

            // Both look-ups go through SailPlayUserService's check-in cache, so re-entering a
            // value that already found a guest can skip a new request.
            var userData = byPhone ? _sailPlayUserService.GetUserDataByPhone(value) : _sailPlayUserService.GetUserData(value);
            // Both a null answer and a non-Ok status give this message and keep the dialog where
            // it is.
            if (userData?.Status != ResponceStatus.Ok)
                return $"Гость с номером {value} не найден";

            _orderUserService.AddUser(order, userData, byPhone ? CheckInType.Phone : CheckInType.Card, operationService);
            // Only manual check-in sets this flag; registration below does not.
            order.SetCheckInByHand(true, operationService, _credentials, _logger);
            NavigateToLoyalty(screen, viewManager, operationService, order);
            // An empty result blanks the status message of the input view being left.
            return string.Empty;
        }));

    /// <summary>
    /// Регистрация нового гостя SailPlay по телефону
    /// </summary>
    public void NavigateToRegistrationDialog(IScreen screen, IViewManager viewManager, IOperationService operationService,
        IOrder order, Action<Exception> onError) =>
        Navigate(screen, new InputViewModel(screen, "Телефон нового гостя", string.Empty, phone =>
        {
            if (!_validateService.Phone(phone))
                return $"Значение '{phone}' не является телефоном.";

            var userData = _sailPlayUserService.Register(phone);
            // A null answer or a non-Ok status leaves the order without a guest and keeps the
            // dialog on screen.
            if (userData?.Status != ResponceStatus.Ok)
                return "Не удалось зарегистрировать гостя.";

            _orderUserService.AddUser(order, userData, CheckInType.Phone, operationService);
            NavigateToLoyalty(screen, viewManager, operationService, order);
            return string.Empty;
        }));

    /// <summary>
    /// Выдача новой карты гостю заказа
    /// </summary>
    public void NavigateToNewCardDialog(IScreen screen, IViewManager viewManager, IOperationService operationService,
        IOrder order, Action<Exception> onError) =>
        Navigate(screen, new InputViewModel(screen, "Номер новой карты гостя", string.Empty, card =>
        {
            // The guest comes from the order, not from the input, so this dialog only works once a
            // guest has been checked in or registered.
            var guest = _orderUserService.GetUserData(order, false);
            if (guest?.Status != ResponceStatus.Ok)
                return "В заказе нет гостя SailPlay.";

            if (!_validateService.Card(card, _configurationService.Get().RangeCountCharCardNumber))
                return $"Значение '{card}' не является номером карты.";

            // Unlike check-in and registration, this dialog stays on screen after success and
            // reports the issued card in its status message.
            return _sailPlayUserService.AddCard(guest.Id, card)?.Status == ResponceStatus.Ok
                ? $"Карта {card} выдана гостю."
                : "Не удалось выдать карту.";
        }));

    /// <summary>
    /// Промокод без гостя: проверка и добавление купона в заказ
    /// </summary>
    public void NavigateToAnonymousPromocode(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order) =>
        Navigate(screen, new InputViewModel(screen, "Промокод", string.Empty, promocode =>
            _loyaltyService.CheckPromocode(promocode) switch
            {
                LoyaltySailPlayService.PromocodeStatus.Ok =>
                    $"Промокод {_couponService.AddCoupon(order, promocode, operationService)} был добавлен.",
                LoyaltySailPlayService.PromocodeStatus.NotAvailable => $"Промокод {promocode} не доступен.",
                _ => $"Промокод {promocode} не был найден."
            }));

    public void NavigateToModifyChangeDialog(IScreen screen, AddProductItem product, IReadOnlyList<IProduct> modifiers) =>
        Navigate(screen, new ModifiersViewModel(screen, product, modifiers));

    /// <summary>
    /// Конфигурация плагина в JSON
    /// </summary>
    public void ShowSailPlayConfigurator(IViewManager viewManager)
    {
        // The current configuration is shown as indented JSON, and on apply the edited text is
        // parsed back into a config object.
        ShowWindow(screen => Navigate(screen, new InputViewModel(screen, "Конфигурация SailPlay",
            _configurationService.Get().ToJson(Formatting.Indented), json =>
            {
                // A JSON parse error escapes apply, and InputViewModel shows its message through
                // ThrownExceptions, so nothing is saved in that case.
                _configurationService.Save(JsonConvert.DeserializeObject<SailPlayPluginConfig>(json));
                return "Конфигурация сохранена.";
            })));
    }

    /// <summary>
    /// ReactiveCommand.Execute does nothing until it is subscribed to, so this Subscribe is what
    /// actually performs the navigation.
    /// </summary>
    private static void Navigate(IScreen screen, IRoutableViewModel viewModel) =>
        screen.Router.Navigate.Execute(viewModel).Subscribe();

    /// <summary>
    /// Новое окно на своем STA-потоке: ждет его закрытия, исключение потока передает вызывающему
    /// </summary>
    private static void ShowWindow(Action<IScreen> navigate)
    {
        // Written by the dialog thread and read after Join, which orders the write before the
        // read.
        Exception error = null;
        var thread = new Thread(() =>
        {
            try
            {
                ShowScreen(navigate);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        // Must be set before Start: WPF throws when a window is created on a thread that is not
        // STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until ShowScreen returns, which happens when the window closes.
        thread.Join();

        // The stored exception object is thrown again as is, so its stack trace restarts from this
        // method.
        if (error != null)
            throw error;
    }

    private static void ShowScreen(Action<IScreen> navigate)
    {
        // ReactiveUI's routed view host resolves the view for each routed view model through Splat
        // by IViewFor<T>. Without these four registrations, those view models would have no view
        // to show.
        if (!_viewsRegistered)
        {
            Splat.Locator.CurrentMutable.Register(() => new ActionChoiceView(), typeof(IViewFor<ActionChoiceViewModel>));
            Splat.Locator.CurrentMutable.Register(() => new LoyaltyView(), typeof(IViewFor<LoyaltyViewModel>));
            Splat.Locator.CurrentMutable.Register(() => new InputView(), typeof(IViewFor<InputViewModel>));
            Splat.Locator.CurrentMutable.Register(() => new ModifiersView(), typeof(IViewFor<ModifiersViewModel>));
            _viewsRegistered = true;
        }

        // navigate must run before ShowDialog so that the router already holds a view model when
        // the window opens.
        var screen = new AppRouterScreen();
        navigate(screen);
        // ShowDialog blocks this thread until the window is closed, which is what keeps
        // ShowWindow's Join waiting.
        screen.View.ShowDialog();
    }
}
