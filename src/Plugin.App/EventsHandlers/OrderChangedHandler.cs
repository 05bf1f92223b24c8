/*
 * Writes a log line every time an order is updated, giving its number, id, result sum, main guest
 * and payments. The constructor filters the order-changed stream down to Update events and passes
 * the order entity to LogChanges. LogChanges checks the remote config first, then builds the guest
 * and payment texts through two helpers. Both helpers catch their own exceptions and return an
 * error string instead, so a lookup failure still yields a log entry.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using JetBrains.Annotations;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.EventsHandlers;

[Precreation]
public sealed class OrderChangedHandler : IEventsHandler
{
    private readonly IDisposable _subscription;

    private readonly INotificationService _notificationService;
    private readonly IOperationService _operationService;

    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly ILogger _logger;

    public OrderChangedHandler(INotificationService notificationService,
        [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        IOperationService operationService, [NotNull] ILogger logger)
    {
        _configurationService = configurationService;
        _notificationService = notificationService;
        _operationService = operationService;
        _logger = logger;
        _subscription = new CompositeDisposable
        {
            _notificationService.OrderChanged
                .Where(args => args.EventType == EntityEventType.Update)
                .Select(args => args.Entity)
                .Subscribe(LogChanges)
        };
    }

    /// <summary>
    ///     Логирование изменений в заказе
    /// </summary>
    private void LogChanges(IOrder order)
    {
        if (_configurationService.Get().PluginDisabled)
            return;

        _logger.Information(
            "[OrderChanged] {OrderNumber}:{OrderId} ResultSum: {ResultSum}, Guest: {GuestInfo}, Payments: {Payments}",
            order.Number, order.Id,
            order.ResultSum, GetClientInfo(order), GetPaymentsInfo(order));
    }

    private string GetClientInfo(IOrder order)
    {
        try
        {
            // FirstOrDefault on an empty Guid list gives Guid.Empty, which the next check treats
            // as no guest.
            var mainClientId = order.CustomerIds.FirstOrDefault();
            if (mainClientId == Guid.Empty)
                return "order have no guest";

            try
            {
                var iikoClient = _operationService.GetClientById(mainClientId);

                // Produces "name mainPhone card"; a missing main phone leaves an empty gap because
                // the null-conditional yields null.
                return
                    $"{iikoClient.Name} {iikoClient.Phones.FirstOrDefault(x => x.IsMain)?.Value} {iikoClient.CardNumber}";
            }
            catch (EntityNotFoundException)
            {
                return "cant find client by id";
            }
        }
        catch (Exception e)
        {
            return $"error: {e.Message}";
        }
    }

    private string GetPaymentsInfo(IOrder order)
    {
        try
        {
            var result = string.Empty;
            foreach (var paymentItem in order.Payments)
            {
                // Each payment appends a segment ending in a comma, e.g. two payments give " Name:
                // A, Sum: 10, Status: X, Name: B, Sum: 5, Status: Y,".
                result +=
                    $" Name: {paymentItem.Type.Name}, Sum: {paymentItem.Sum}, Status: {Enum.GetName(typeof(PaymentStatus), paymentItem.Status)},";
            }

            if (string.IsNullOrEmpty(result))
                return "order have no payments";

            // Drops the trailing comma left by the last segment; the empty case has already
            // returned, so Length is at least one here.
            return result.Remove(result.Length - 1);
        }
        catch (Exception e)
        {
            return $"error: {e.Message}";
        }
    }

    public void Dispose()
    {
        // Ends the update subscription.
        _subscription.Dispose();
        GC.SuppressFinalize(this);
    }
}
