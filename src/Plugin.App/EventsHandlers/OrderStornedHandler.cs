/*
 * When an order is storned, asks the loyalty service to delete it, unless the remote config
 * disables the plugin. The loyalty service is resolved from the plugin container on each access
 * rather than injected. Any exception from the deletion is logged and swallowed, so the
 * notification pipeline continues.
 */
using System;
using System.Reactive.Disposables;
using Autofac;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Обработка аннулирования заказа
/// </summary>
[Precreation]
public sealed class OrderStornedHandler : IEventsHandler
{
    private readonly IDisposable _subscription;
    
    private readonly INotificationService _notificationService;

    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

    private readonly ILogger _logger;
    
    public OrderStornedHandler(INotificationService notificationService, [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService, [NotNull] ILogger logger)
    {
        _configurationService = configurationService;
        _notificationService = notificationService;
        _logger = logger;
        _subscription = new CompositeDisposable
        {
            _notificationService.OrderStorned.Subscribe(OnOrderStorned)
        };
    }

    /// <summary>
    /// The removal type and user in the tuple are not used; only the order is passed on.
    /// </summary>
    private void OnOrderStorned((IOrder order, Guid removalTypeId, Resto.Front.Api.Data.Security.IUser user) arg)
    {
        if (_configurationService.Get().PluginDisabled)
            return;
        
        try
        {
            LoyaltyService.DeleteOrder(arg.order);
        }
        catch (Exception ex)
        {
            // Logged only; there is no retry, so a failed deletion is recorded in the log alone.
            _logger.Error(ex, ex.Message);
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
        GC.SuppressFinalize(this);
    }
}
