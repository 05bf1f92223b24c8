/*
 * Every tick this worker picks closed orders that were last changed on this terminal and are not
 * yet marked as sent. It sends each one to the loyalty service when the order-handling rules allow
 * its kind, then records a per-order flag in the order's external data. The sent check reads two
 * external-data keys and then a local cache, and a cache hit is moved into external data. Marking
 * falls back to that cache when writing external data fails. Each order is sent in its own try
 * block, so one failure does not stop the rest.
 */
using Plugin.Sdk.Attributes;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.Sdk.Wpf;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using System;
using System.Linq;
using Autofac;
using Awesome.Worker.Base;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class SendOrdersWorker : BaseWorker
    {
        private readonly ICredentials _credentials;
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IAppCache _appCache;

        public SendOrdersWorker(
            ILogger logger,
            ICredentials credentials,
            IAppCache appCache,
            IOperationService operationService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService)
            : base(nameof(SendOrdersWorker), TimeSpan.FromSeconds(30), false, logger)
        {
            _appCache = appCache;
            _credentials = credentials;
            _operationService = operationService;
            _configurationService = configurationService;

            Start();
        }

        /// <summary>
        /// Сервис для получения публичных методов плагина
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

        /// <inheritdoc />
        public override void Elapsed()
        {
            if (_configurationService.Get().PluginDisabled) return;

            try
            {
                // Orders whose LastChangedTerminalId differs from this terminal's id are skipped
                // here and only logged at debug level.
                var hostTerminalId = _operationService.GetHostTerminal().Id;

                // CheckSent can write external data and remove cache entries while this filter
                // runs. ToList makes the whole query run once, before the orders are logged and
                // sent.
                var orders = _operationService.GetOrders(false, false)
                    .Where(item => item.Status == OrderStatus.Closed)
                    .Where(item => !CheckSent(item))
                    .Where(item =>
                    {
                        if (item.LastChangedTerminalId == hostTerminalId)
                            return true;
                        
                        Logger.Debug(
                            "[{WorkerName}] Заказ {OrderNum} будет отправлен с другого терминала ({TerminalId})",
                            nameof(SendOrdersWorker), item.Number, item.LastChangedTerminalId);
                        
                        return false;
                    })
                    .ToList();

                Logger.Information(
                    "[{WorkerName}] Заказы подлежащие отправке: {Orders}",
                    nameof(SendOrdersWorker),
                    orders.Select(x => $"{x.Number}:{x.Id}"));
                
                if (orders.Any())
                {
                    // Settings are read once here and shared by every order of this tick.
                    var settings = _configurationService.Get();

                    foreach (var order in orders)
                    {
                        try
                        {
                            SendOrder(settings, order);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// The answer stays null when the rules exclude the order or when the loyalty service
        /// returns null. Only a non-null answer marks the order as sent, so an unmarked order is
        /// checked again on later ticks.
        /// </summary>
        private void SendOrder(SailPlayPluginConfig config, IOrder order)
        {
            var answer = default(Clients.SailPlay.ResponceContent.PurchaseResponceContent);

            if (order is IDeliveryOrder deliveryOrder)
            {
                if (config.OrderHandlingRule.SendingDeliveryOrders)
                {
                    // A blank origin is sent straight away when SendingDeliveryWithoutSource is
                    // on. Otherwise the origin must equal an entry of SourcesForSendig, ignoring
                    // case: with SendingDeliveryOrders on, origin "Site" matches an entry "site".
                    if (config.OrderHandlingRule.SendingDeliveryWithoutSource
                        && string.IsNullOrWhiteSpace(deliveryOrder.OriginName))
                    {
                        answer = LoyaltyService.SendOrder(order);
                    }
                    else if (config.OrderHandlingRule.SourcesForSendig.Any(item =>
                        item.Equals(deliveryOrder.OriginName, StringComparison.OrdinalIgnoreCase)))
                    {
                        answer = LoyaltyService.SendOrder(order);
                    }
                }
            }
            else
            {
                if (config.OrderHandlingRule.SendingHallOrders)
                {
                    answer = LoyaltyService.SendOrder(order);
                }
            }

            if (answer != default)
            {
                AsSent(order);
            }
        }

        /// <summary>
        /// Looks for the flag in three places, in this order: the per-order key from GetSentKey,
        /// the shared "CheckSent" key, then the local app cache. A value that does not parse as a
        /// bool falls through to the next place, and false is returned when none of them has it.
        /// </summary>
        private bool CheckSent(IOrder order)
        {
            // After checkSent migration in orderExtData
            if (bool.TryParse(_operationService.TryGetOrderExternalDataByKey(order, GetSentKey(order.Id)), out var sent))
            {
                return sent;
            }

            // BeforeCheckSent migration in orderExtData
            if (bool.TryParse(_operationService.TryGetOrderExternalDataByKey(order, "CheckSent"), out var oldSent))
            {
                return oldSent;
            }

            // Migration from CacheStorage to orderExtData
            if (_appCache.TryGetValue(GetSentKey(order.Id), out bool storageSent))
            {
                Logger.Information(
                    "The information that order [{OrderNumber}] has been sent has been removed from the local cache.",
                    order.Number);
                
                _appCache.Remove(GetSentKey(order.Id));
                
                AsSent(order);

                return storageSent;
            }

            return false;
        }

        /// <summary>
        /// Reads the order again by id before writing, and writes nothing if no order is found. If
        /// writing fails, the flag goes into the app cache under the same key, where CheckSent
        /// picks it up and moves it into external data on a later tick.
        /// </summary>
        private void AsSent(IOrder order)
        {
            try
            {
                order = _operationService.TryGetOrderById(order.Id);

                if (order != null)
                {
                    _operationService.AddOrderExternalData(GetSentKey(order.Id), true.ToString(), false, order, _credentials);
                }
            }
            catch (Exception ex)
            {
                Logger.Information(
                    "Failed to mark order [{OrderNumber}] as sent," +
                    " the information will be written to the local cache. {ExType}: {ErMsg}",
                    order.Number, ex.GetType().Name, ex.Message);
                
                _appCache.Add(GetSentKey(order.Id), true);
            }
        }

        /// <summary>
        /// For an order with id X the key is "CheckSent-X", so each order has its own key in
        /// external data and in the cache.
        /// </summary>
        private string GetSentKey(Guid orderId)
        {
            return $"CheckSent-{orderId}";
        }
    }
}
