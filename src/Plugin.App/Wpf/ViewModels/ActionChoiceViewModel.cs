/*
 * Screen model for choosing a loyalty action on an order: it offers commands to check in, register
 * a guest, issue a card, enter an anonymous promo code, go to payment or cancel, and it also
 * reacts to barcode scans. Each command runs its method on a pool thread, which then marshals onto
 * the view's dispatcher to navigate through the view service or close the window. Scans are
 * handled only while this model is the router's current view, and the scanned text is tried as a
 * quick check-in, then a card number, then a phone number, and finally a promo code. Remote
 * configuration is read once at construction and then refreshed from its change stream, which
 * drives the card-length rule and the registration switch. Dispose tears down the commands, their
 * error subscriptions, the config subscription and the scan subscription.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Модель представления выбора действия
    /// </summary>
    public class ActionChoiceViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderCouponService _couponService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOperationService _operationService;
        private readonly IViewManager _viewManager;
        private readonly IOrder _order;
        /// <summary>
        /// Caller-supplied error callback. It is passed on to the check-in, registration and
        /// new-card screens, and Close reports cancellation through it as an
        /// OperationCanceledException.
        /// </summary>
        private readonly Action<Exception> _onError;
        private readonly IValidateService _validateService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IDialogNotifyService _notifyService;
        private readonly IQuickCheckinService _quickCheckinService;

        /// <summary>
        /// Shown until a scan changes the status. It is set first thing in the constructor.
        /// </summary>
        private const string DefaultStatusMessage = "Выберите действие для использования возможностей программы лояльности";
        /// <summary>
        /// Composite format whose {0} is filled with the scanned text when neither a guest nor a
        /// promo code matched the scan.
        /// </summary>
        private const string ErrorStatusMessage = "Гость с номером {0} не найден";

        /// <summary>
        /// Latest configuration snapshot. The throttled change subscription in the constructor
        /// replaces it, so readers see the last value that settled.
        /// </summary>
        private SailPlayPluginConfig _config;

        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Barcode subscription tied to this screen being current. It is recreated each time the
        /// router returns here and disposed when the router moves away. It is held outside
        /// _disposables so it can be dropped and renewed independently.
        /// </summary>
        private IDisposable _subscriptionToScan;

        /// <inheritdoc />
        public ActionChoiceViewModel(
            ILifetimeScope scope,
            IOperationService operationService,
            IViewManager viewManager,
            IOrder order,
            Action<Exception> onError,
            IScreen screen)
        {
            StatusMessage = DefaultStatusMessage;

            _logger = scope.Resolve<ILogger>();
            _viewService = scope.Resolve<IViewService>();
            _orderUserService = scope.Resolve<IOrderUserService>();
            _couponService = scope.Resolve<IOrderCouponService>();
            _loyaltySailPlayService = scope.Resolve<ILoyaltySailPlayService>();
            _operationService = operationService;
            _viewManager = viewManager;
            _sailPlayUserService = scope.Resolve<ISailPlayUserService>();
            _validateService = scope.Resolve<IValidateService>();

            _order = order;
            _onError = onError;

            // Initial snapshot via Get(). The two dependent properties are copied from it only
            // after the commands are built, and later values arrive through the Changed stream
            // below.
            _config = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get();
            _notifyService = scope.Resolve<IDialogNotifyService>();
            _quickCheckinService = scope.Resolve<IQuickCheckinService>();
            HostScreen = screen;

            // Throttle passes on only a value followed by one quiet second. For example, three
            // changes 200 ms apart yield a single update, the third, about one second after it.
            // Null notifications are dropped before throttling, so they never reset the
            // properties.
            scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>()
                .Changed
                .WhereNotNull()
                .Throttle(TimeSpan.FromSeconds(1))
                .Subscribe(
                    conf =>
                    {
                        _config = conf;
                        RangeCountCharCardNumber = conf.RangeCountCharCardNumber;
                        RegistrationEnabled = conf.RegistrationEnabled;
                    }).DisposeWith(_disposables);

            // Switches the scan subscription on and off with navigation. Arriving at any
            // ActionChoiceViewModel subscribes, and any other current view disposes the
            // subscription, so scans meant for other screens do not reach OnScan. Null route
            // values are ignored and leave the subscription as it is.
            HostScreen.Router.CurrentViewModel.WhereNotNull().Subscribe(route =>
            {
                if (route is ActionChoiceViewModel)
                {
                    // Empty or null scan texts are filtered out here, so OnScan receives only
                    // non-empty text.
                    _subscriptionToScan = _notifyService.BarcodeScanned.Where(q => !string.IsNullOrEmpty(q))
                        .Subscribe(OnScan);
                }
                else
                {
                    _subscriptionToScan?.Dispose();
                }
            });

            GuestCheckinCommand = ReactiveCommand
                .CreateFromObservable(GuestCheckinObservable)
                .DisposeWith(_disposables);

            GuestRegistrationCommand = ReactiveCommand
                .CreateFromObservable(GuestRegistrationObservable)
                .DisposeWith(_disposables);

            IssueGuestCardCommand = ReactiveCommand
                .CreateFromObservable(IssueGuestCardObservable)
                .DisposeWith(_disposables);

            AnonymousPromoCodeCommand = ReactiveCommand
                .CreateFromObservable(AnonymousPromoCodeObservable)
                .DisposeWith(_disposables);

            ToPayCommand = ReactiveCommand
                .CreateFromObservable(ToPayObservable)
                .DisposeWith(_disposables);

            CloseCommand = ReactiveCommand
                .CreateFromObservable(CloseObservable)
                .DisposeWith(_disposables);

            // Initial values from the construction-time snapshot. Later config changes overwrite
            // them from the subscription above.
            RangeCountCharCardNumber = _config.RangeCountCharCardNumber;
            RegistrationEnabled = _config.RegistrationEnabled;

            // Subscribing to ThrownExceptions keeps a failing command from passing its error to
            // ReactiveUI's default exception handler. The errors are only logged, and the commands
            // stay usable.
            GuestCheckinCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            GuestRegistrationCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            IssueGuestCardCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            AnonymousPromoCodeCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            ToPayCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
            CloseCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
        }

        /// <summary>
        /// Logs at Error level with the exception message as the template. Nothing is rethrown.
        /// </summary>
        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, ex.Message);
        }

        /// <summary>
        /// Null when the host screen is not an AppRouterScreen or has no view. Callers that use ?.
        /// then skip their work silently, while callers that use a plain dot throw, and their catch
        /// blocks log the error.
        /// </summary>
        private System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;

        /// <inheritdoc />
        public string UrlPathSegment => "ActionChoiceView";

        /// <inheritdoc />
        public IScreen HostScreen { get; }

        /// <summary>
        /// Сообщение о состоянии
        /// </summary>
        [Reactive]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Состояние панели вывода информации
        /// </summary>
        [Reactive]
        public StatusPanelState PanelState { get; set; }

        /// <summary>
        /// Требуемое кол-во символов в номере карты
        /// </summary>
        [Reactive]
        private string RangeCountCharCardNumber { get; set; }
        
        /// <summary>
        /// Вкл/выкл кнопки регистраиции
        /// </summary>
        [Reactive]
        public bool RegistrationEnabled { get; set; }

        /// <summary>
        /// Команда загрузки модели
        /// </summary>
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }

        /// <summary>
        /// Команда предъявления карты, проверки баланса и т.п.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GuestCheckinCommand { get; }

        /// <summary>
        /// Команда регистрации гостя
        /// </summary>
        public ReactiveCommand<Unit, Unit> GuestRegistrationCommand { get; }

        /// <summary>
        /// Команда выдачи карты гостю
        /// </summary>
        public ReactiveCommand<Unit, Unit> IssueGuestCardCommand { get; }

        /// <summary>
        /// Команда использования промо кода
        /// </summary>
        public ReactiveCommand<Unit, Unit> AnonymousPromoCodeCommand { get; }

        /// <summary>
        /// Команда перехода к оплате
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToPayCommand { get; }

        /// <summary>
        /// Команда закрытия модели представления
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// Scan handler. Its steps run in a fixed order and stop at the first hit: quick check-in
        /// service, quick check-in validation, card lookup, phone lookup, then promo code. For
        /// example, a text that passes card validation but whose card lookup returns NotFound, and
        /// that also passes phone validation, is looked up again by phone and checked in with
        /// CheckInType.Phone.
        /// </summary>
        private void OnScan(string scanValue)
        {
            // Second guard next to the navigation-driven subscription. The route check accepts any
            // ActionChoiceViewModel, but this check requires this exact instance.
            if (HostScreen.Router.GetCurrentViewModel() != this)
            {
                return;
            }

            try
            {
                // All work, including the blocking service calls, runs inside a synchronous Invoke
                // on the view's thread, so the scan source waits until it finishes. A null
                // dispatcher skips the scan entirely.
                Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        // A true result means the quick check-in service took the scan and
                        // navigated on its own, so nothing else runs.
                        if (_quickCheckinService.TryHandleAndNavigate(
                            scanValue,
                            _order,
                            _viewManager,
                            _operationService,
                            HostScreen))
                        {
                            return;
                        }

                        // A scan that validates as a quick check-in code but was not handled above
                        // is dropped without any status change.
                        if (_validateService.QuickCheckin(scanValue))
                        {
                            return;
                        }

                        UserData user = null;
                        var checkinType = CheckInType.Unknown;

                        // Card validation uses the configured length rule, so changing
                        // RangeCountCharCardNumber changes which scans reach the card lookup.
                        if (_validateService.Card(scanValue, RangeCountCharCardNumber))
                        {
                            try
                            {
                                // A failure to set the progress text here is logged at Information
                                // level and does not stop the lookup.
                                _viewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер карты.", _logger);
                            }
                            catch (Exception ex)
                            {
                                _logger?.Information(ex, ex.Message);
                            }

                            user = _sailPlayUserService.GetUserData(scanValue);
                            checkinType = CheckInType.Card;
                        }

                        // The null-coalescing true makes a missing user count as NotFound, so the
                        // phone lookup runs when the card step was skipped or found nothing. A
                        // card lookup that returns any other non-Ok status keeps that user and
                        // skips the phone step.
                        if ((user?.Status.Equals(Clients.SailPlay.Enums.ResponceStatus.NotFound) ?? true)
                            && _validateService.Phone(scanValue))
                        {
                            _viewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер телефона.", _logger);

                            user = _sailPlayUserService.GetUserDataByPhone(scanValue);
                            checkinType = CheckInType.Phone;
                        }

                        // Checked on every scan that reaches this point, even when a guest was
                        // found. Its result is used only when no guest has status Ok.
                        LoyaltySailPlayService.PromocodeStatus promocodeStatus = _loyaltySailPlayService.CheckPromocode(scanValue);

                        // A guest with status Ok takes precedence over any promo-code result.
                        if (user != null && user.Status.Equals(Clients.SailPlay.Enums.ResponceStatus.Ok))
                        {
                            try
                            {
                                // A RemotingException leaves the guest unattached and ends the
                                // scan before navigation, though the finally block still resets
                                // the progress text. Other exceptions go to the enclosing catch.
                                _orderUserService.AddUser(_order, user, checkinType, _operationService);
                            }
                            catch (System.Runtime.Remoting.RemotingException ex)
                            {
                                _logger.WithoutSentry().Error(ex, "Не удалось добавить клиента к заказу: {ErMsg}", ex.Message);
                                return;
                            }

                            try
                            {
                                // Navigation failures are logged at Information level, and the
                                // guest stays attached to the order.
                                _viewService.NavigateToLoyalty(HostScreen, _viewManager, _operationService, _order);
                            }
                            catch (Exception ex)
                            {
                                _logger?.Information(ex, ex.Message);
                            }
                        }
                        else if (promocodeStatus.Equals(LoyaltySailPlayService.PromocodeStatus.Ok))
                        {
                            string coupon = _couponService.AddCoupon(_order, scanValue, _operationService);
                            // This code already runs on the dispatcher thread, so this Invoke
                            // executes inline. StatusMessage therefore holds the new text when it
                            // is passed to AddWarningMessage below.
                            Dispatcher.Invoke(() =>
                            {
                                StatusMessage = $"Промокод {coupon} был добавлен.";
                                PanelState = StatusPanelState.Success;
                            });
                            _operationService.AddWarningMessage(StatusMessage);
                        }
                        else if (promocodeStatus.Equals(LoyaltySailPlayService.PromocodeStatus.NotFound))
                        {
                            StatusMessage = $"Промокод {scanValue} не был найден.";
                            PanelState = StatusPanelState.Warning;
                        }
                        else if (promocodeStatus.Equals(LoyaltySailPlayService.PromocodeStatus.NotAvailable))
                        {
                            StatusMessage = $"Промокод {scanValue} не доступен.";
                            PanelState = StatusPanelState.Warning;
                        }
                        else
                        {
                            // Reached when no guest was found and the promo-code status is none of
                            // Ok, NotFound or NotAvailable. Only this case reports an error to the
                            // operation service.
                            PanelState = StatusPanelState.Warning;
                            StatusMessage = string.Format(ErrorStatusMessage, scanValue);
                            _operationService.AddErrorMessage(StatusMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error(ex, ex.Message);
                    }
                    finally
                    {
                        // Runs after every outcome, including the early returns, and restores the
                        // generic wait text.
                        _viewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures of Invoke itself. Exceptions inside the delegate are handled by
                // the inner catch.
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Runs on a pool thread and blocks it until navigation on the dispatcher completes. A null
        /// dispatcher means no navigation and no error.
        /// </summary>
        private void GuestCheckin()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    _viewService.NavigateToGuestCheckin(HostScreen, _viewManager, _operationService, _order, _onError);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> GuestCheckinObservable()
        {
            // StartNew queues GuestCheckin on the thread pool. StartAsync turns the task into a
            // single Unit delivered on the main thread scheduler, which completes the command's
            // execution. The other command factories below follow the same pattern.
            return Observable.StartAsync(() => Task.Factory.StartNew(GuestCheckin), RxApp.MainThreadScheduler);
        }

        private void GuestRegistration()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    _viewService.NavigateToRegistrationDialog(HostScreen, _viewManager, _operationService, _order, _onError);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> GuestRegistrationObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(GuestRegistration), RxApp.MainThreadScheduler);
        }

        private void IssueGuestCard()
        {
            try
            {
                // Plain member access: with no dispatcher this throws NullReferenceException, and
                // the catch below logs it.
                Dispatcher.Invoke(() =>
                {
                    _viewService.NavigateToNewCardDialog(
                        HostScreen,
                        _viewManager,
                        _operationService,
                        _order,
                        _onError);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> IssueGuestCardObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(IssueGuestCard), RxApp.MainThreadScheduler);
        }

        private void AnonymousPromoCode()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    _viewService.NavigateToAnonymousPromocode(HostScreen, _viewManager, _operationService, _order);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> AnonymousPromoCodeObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(AnonymousPromoCode), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Closes the window without calling _onError, which is what separates it from Close.
        /// </summary>
        private void ToPay()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (HostScreen is AppRouterScreen screen)
                        {
                            screen.View.Close();
                        }
                    }
                    finally
                    {
                        // Dispose in finally runs even if closing the window throws, so the
                        // subscriptions and commands are released in either case.
                        Dispose();
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> ToPayObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(ToPay), RxApp.MainThreadScheduler);
        }

        private void Close()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Cancellation is reported before the window closes, so the caller sees it
                        // while the view still exists. If the callback throws, the window is not
                        // closed, but Dispose still runs.
                        _onError(new OperationCanceledException());

                        if (HostScreen is AppRouterScreen screen)
                        {
                            screen.View.Close();
                        }
                    }
                    finally
                    {
                        Dispose();
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Disposes the commands, their exception subscriptions and the config subscription through
        /// _disposables, then the current scan subscription.
        /// </summary>
        public void Dispose()
        {
            _disposables?.Dispose();
            _subscriptionToScan?.Dispose();
        }
    }
}
