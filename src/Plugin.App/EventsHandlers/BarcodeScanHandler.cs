/*
 * Reacts to barcodes scanned on the order edit screen by identifying a guest and attaching them to
 * the order. The constructor subscribes OnBarcodeScanned to the notification service's scan
 * stream. Each scan is skipped when the remote config disables the plugin or the quick check-in
 * validation accepts it. Otherwise it is classified as a phone number or a card number, looked up
 * through the user service, and on success added to the order through the order user service.
 * Dispose ends the subscription.
 */
using System;
using System.Reactive.Disposables;
using Autofac;
using Clients.SailPlay.Models;
using JetBrains.Annotations;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Validators;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers
{
    /// <summary>
    /// Обработчик сканирования баркода на окне редактирования заказа
    /// </summary>
    [Precreation]
    public sealed class BarcodeScanHandler : IEventsHandler
    {
        private readonly IDisposable _subscription;

        private readonly INotificationService _notificationService;

        private readonly IOperationService _operationService;

        private readonly ISailPlayUserService _sailPlayUserService;

        private readonly IOrderUserService _orderUserService;

        private readonly IValidateService _validateService;

        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        
        private readonly ICredentials _credentials;

        private readonly ILogger _logger;

        public BarcodeScanHandler(
            [NotNull] INotificationService notificationService,
            [NotNull] IOperationService operationService,
            [NotNull] ISailPlayUserService sailPlayUserService,
            [NotNull] IOrderUserService orderUserService,
            [NotNull] IValidateService validateService,
            [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            [NotNull] ICredentials credentials,
            [NotNull] ILogger logger)
        {
            _notificationService = notificationService;
            _operationService = operationService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _validateService = validateService;
            _configurationService = configurationService;
            _credentials = credentials;
            _logger = logger;
            
            // The subscription lives until Dispose; wrapping it in a CompositeDisposable lets
            // Dispose release it with a single call.
            _subscription = new CompositeDisposable
            {
                _notificationService.OrderEditBarcodeScanned
                    .Subscribe(OnBarcodeScanned)
            };
        }

        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

        private bool OnBarcodeScanned((string barcode, IOrder order, IOperationService operationService, IViewManager
            viewManager) arg)
        {
            // Config is read on every scan, so enabling or disabling the plugin remotely takes
            // effect without recreating the handler.
            if (_configurationService.Get().PluginDisabled)
                return false;

            try
            {
                // When QuickCheckin returns true for the barcode, this handler does nothing
                // further and returns false.
                if (_validateService.QuickCheckin(arg.barcode))
                    return false;

                UserData userData;
                CheckInType checkInType;
                // Phone format is tested first, so a value valid as both a phone and a card is
                // looked up by phone. The chosen CheckInType is passed on to AddUser.
                if (new PhoneValidator().Validate(arg.barcode).IsValid)
                {
                    arg.viewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер телефона.", _logger);
                    userData = _sailPlayUserService.GetUserDataByPhone(arg.barcode);
                    checkInType = CheckInType.Phone;
                }
                else if (new CardNumberValidator().Validate(arg.barcode).IsValid)
                {
                    arg.viewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер карты.", _logger);
                    userData = _sailPlayUserService.GetUserData(arg.barcode);
                    checkInType = CheckInType.Card;
                }
                else
                {
                    // Neither validator matched; the scanned value is echoed in the error so the
                    // cashier sees what was read.
                    _operationService.AddErrorMessage($"Значение '{arg.barcode}' не было определено как телефон или карта.");
                    return false;
                }

                // Any nonzero Status is treated as a failed lookup, the same as a null result.
                if (userData is null || userData.Status != 0)
                {
                    _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                    return false;
                }

                _orderUserService.AddUser(arg.order, userData, checkInType, arg.operationService);
                // Runs only after AddUser; true is returned only on this path, where a guest was
                // attached.
                arg.order.SetCheckInByHand(false, arg.operationService, _credentials, _logger);
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, including those from the lookups, is logged and turned into
                // false, so a failing scan does not propagate.
                _logger.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Disposing the composite unsubscribes from scan notifications.
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
