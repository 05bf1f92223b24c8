/*
 * Registers the plugin's buttons: three entries in the plugins menu (configurator, diagnostics,
 * nomenclature sending) and a loyalty button on the order edit screen. The menu buttons stay
 * registered for the handler's lifetime. The loyalty button is added or removed as the remote
 * config's PluginDisabled flag changes, tracked by _loyaltyButtonSub and _loyaltyButtonEnabled.
 * The configurator and nomenclature actions require an admin permission check on the view manager,
 * and nomenclature sending runs on a background task. Every handler logs exceptions instead of
 * letting them escape.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Autofac;
using JetBrains.Annotations;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.EventsHandlers;

/// <summary>
///     Обработчик добавления кнопок
/// </summary>
[Precreation]
public sealed class PluginButtonHandler : IEventsHandler
{
    private readonly IOperationService _operations;

    /// <summary>
    /// Holds the menu button registrations and the config-change subscription.
    /// </summary>
    private readonly CompositeDisposable _subscription;

    private readonly IViewService _viewService;

    private readonly IDialogService _dialogService;

    private readonly IDiagnosticService _diagnosticService;

    private readonly IOrderUserService _orderUserService;

    private readonly ISailPlayBasketService _basketService;

    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    private readonly ILogger _logger;

    /// <summary>
    /// Registration of the loyalty button; null while the button is not shown.
    /// </summary>
    private IDisposable _loyaltyButtonSub;

    /// <summary>
    /// Mirrors whether _loyaltyButtonSub currently holds a registration, so the config callback
    /// adds or removes the button only on a real transition.
    /// </summary>
    private bool _loyaltyButtonEnabled;

    public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

    public PluginButtonHandler(
        [NotNull] IOperationService operations,
        [NotNull] IViewService viewService,
        [NotNull] IDialogService dialogService,
        [NotNull] IDiagnosticService diagnosticService,
        [NotNull] ISailPlayBasketService basketService,
        [NotNull] IOrderUserService orderUserService,
        [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILogger logger)
    {
        _operations = operations;
        _viewService = viewService;
        _dialogService = dialogService;
        _orderUserService = orderUserService;
        _diagnosticService = diagnosticService;
        _basketService = basketService;
        _configurationService = configurationService;
        _logger = logger;

        // The menu buttons are added whatever the config says; the nomenclature action checks
        // PluginDisabled itself when pressed.
        _subscription = new CompositeDisposable
        {
            _operations.AddButtonToPluginsMenu("Конфигурация SailPlay", OpenSailPlayConfigurator),
            _operations.AddButtonToPluginsMenu("Диагностика SailPlay", ShowDiagnostics),
            _operations.AddButtonToPluginsMenu("Отправка номенклатуры SailPlay", SendSailPlayNomenclature)
        };

        // The initial state of the loyalty button follows the config at construction time.
        if (!_configurationService.Get().PluginDisabled)
        {
            _loyaltyButtonSub = _operations.AddButtonToOrderEditScreen("Лояльность", OnLoyaltyButton);
            _loyaltyButtonEnabled = true;
        }

        // Null configs are ignored, and Throttle emits a config only after one second without
        // further changes, so a burst of updates results in at most one add or remove.
        _configurationService.Changed
            .WhereNotNull()
            .Throttle(TimeSpan.FromSeconds(1))
            .Subscribe(conf =>
            {
                // Example: the button is shown and the config turns disabled, so the registration
                // is disposed and the flag cleared; a later enabled config re-adds it. A config
                // matching the current state changes nothing.
                if (conf.PluginDisabled && _loyaltyButtonEnabled)
                {
                    _loyaltyButtonSub.Dispose();
                    _loyaltyButtonSub = null;
                    _loyaltyButtonEnabled = false;
                }
                else if (!conf.PluginDisabled && !_loyaltyButtonEnabled)
                {
                    _loyaltyButtonSub = _operations.AddButtonToOrderEditScreen("Лояльность", OnLoyaltyButton);
                    _loyaltyButtonEnabled = true;
                }
            })
            .DisposeWith(_subscription);
    }

    /// <summary>
    ///     Обработчик кнопки диагностики SailPlay
    /// </summary>
    private void ShowDiagnostics((IViewManager viewManager, IReceiptPrinter receiptPrinter) e)
    {
        try
        {
            // The item getter is passed as a delegate, so diagnostic items are produced when the
            // dialog asks for them, not here.
            _dialogService.ShowDiagnostics("Диагностика SailPlay", string.Empty, "Закрыть",
                _diagnosticService.GetDiagnosticItems);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    /// <summary>
    /// Обработчик кнопки лояльности
    /// </summary>
    private void OnLoyaltyButton((IOrder order, IOperationService operationService, IViewManager viewManager) arg)
    {
        try
        {
            // Delivery orders get no loyalty action.
            if (arg.order is IDeliveryOrder)
                return;

            // With SkipActionChoice on and a client already on the order, the loyalty view opens
            // directly in QuickCheckin mode; otherwise the cashier picks an action first.
            if (_configurationService.Get().SkipActionChoice && _orderUserService.OrderHasClient(arg.order, arg.operationService))
            {
                _viewService.ShowOrNavigateToLoyalty(
                    null,
                    arg.order,
                    arg.viewManager,
                    arg.operationService,
                    new WindowOptions { OpenKind = OpenKind.QuickCheckin });
            }
            else
            {
                _viewService.ShowActionChoiceDialog(arg.viewManager, arg.operationService, arg.order);
            }
        }
        catch (OperationCanceledException)
        {
            //ignore
        }
        catch (Exception ex)
        {
            _logger.Error(ex, ex.Message);
        }
    }

    /// <summary>
    ///     Обработчик кнопки конфигурации SailPlay
    /// </summary>
    private void OpenSailPlayConfigurator((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
    {
        try
        {
            // Only a passed admin permission check opens the configurator; otherwise an error
            // dialog says an admin PIN is needed.
            if (arg.viewManager.CheckAdminPermission())
                _viewService.ShowSailPlayConfigurator(arg.viewManager);
            else
            {
                _dialogService.ShowNotification("Ошибка",
                    "Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.",
                    "Назад");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    /// <summary>
    ///     Обработчик кнопки отправки номенклатуры
    /// </summary>
    private void
        SendSailPlayNomenclature((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
    {
        // Checked before the permission prompt, so a disabled plugin shows its own error without
        // asking for admin rights.
        if (_configurationService.Get().PluginDisabled)
        {
            _dialogService.ShowNotification("Ошибка",
                "Для отправки номенклатуры необходимо включить плагин SailPlay в конфигурации.",
                "Назад");
            
            return;
        }

        try
        {
            if (arg.viewManager.CheckAdminPermission())
            {
                // The work runs on a thread-pool task, so the button returns at once. The task
                // catches and logs its own exceptions because the outer catch does not see them.
                Task.Run(() =>
                {
                    try
                    {
                        // Start and finish notifications bracket SendNomenclature; on failure only
                        // the start message appears.
                        _operations.AddNotificationMessage("Запущена синхронизация номенклатуры.");
                        _basketService.SendNomenclature();
                        _operations.AddNotificationMessage("Завершена синхронизация номенклатуры.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                    }
                });
            }
            else
            {
                _dialogService.ShowNotification("Ошибка",
                    "Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора.",
                    "Назад");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    public void Dispose()
    {
        // Disposing the composite removes the menu buttons and the config subscription.
        _subscription?.Dispose();
        GC.SuppressFinalize(this);
    }
}
