/*
 * Every tick this worker looks at new orders that do not yet hold an item with the _article SKU.
 * For each one it reads a phone or card number stored under an external-data key and resolves it
 * to a SailPlay user. If the order already has that user, it adds a commented product. Otherwise
 * it binds the user, reads the order again and removes the stored number, so a later tick finds
 * nothing to bind. The disabled flag is read on every tick, but the card-length range is read only
 * once, at construction.
 */
using Plugin.Sdk.Attributes;
using Plugin.App.Enums;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Extensions;
using Plugin.Sdk.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Awesome.Worker.Base;
using Clients.SailPlay.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Workers
{
    /// <summary>
    /// Автоматизирует прикрепление карт\номеров телефонов из бсфера обмена к заказам(еще неотправленным).
    /// </summary>
    [Precreation]
    public class ChekinWorker : BaseWorker
    {
        /// <summary>
        /// Артикул блюда, которое будет отображено в заказе, как номер карты\телефон, приложенный к заказу.
        /// </summary>
        private const string _article = "13579024680135790123";

        /// <summary>
        /// Ключ доп. данных, в котором будет храниться отсканированный ранее номер телефона\карты.
        /// </summary>
        private const string _checkinScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";

        /// <summary>
        /// Read once in the constructor, so a changed RangeCountCharCardNumber in the remote
        /// configuration reaches card validation only when the worker is created again.
        /// </summary>
        private readonly string _rangeCountCharCardNumber;
        private readonly ICredentials _credentials;
        private readonly IValidateService _validateService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOrderProductCommentService _orderProductCommentService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// Инициализирует сервис
        /// </summary>
        public ChekinWorker(
            ILogger logger,
            ICredentials credentials,
            IValidateService validateService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOrderProductCommentService orderProductCommentService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService)
            : base(nameof(ChekinWorker), TimeSpan.FromSeconds(10), false, logger)
        {
            _credentials = credentials;
            _validateService = validateService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _orderProductCommentService = orderProductCommentService;
            _rangeCountCharCardNumber = configurationService.Get().RangeCountCharCardNumber;
            _configurationService = configurationService;

            // Start is called last, after every field is assigned, because Elapsed reads those
            // fields.
            Start();
        }

        /// <summary>
        /// Сервис Resto.Front.Api
        /// </summary>
        public IOperationService OperationService => PluginContext.Container.Resolve<IOperationService>();

        /// <inheritdoc />
        public override void Elapsed()
        {
            // The remote configuration is checked on every tick, so the disabled flag takes effect
            // from the next tick.
            if (_configurationService.Get().PluginDisabled) return;

            try
            {
                // Orders not in New status, orders with a null Items list and orders holding an
                // item whose Sku equals _article are left out. The query is lazy, so it runs only
                // when TryAddCommentByOrderExternalData enumerates it, and any error it raises is
                // caught there rather than here.
                var orders = OperationService.GetOrders(false, true)
                                                .Where(o => o.Status == OrderStatus.New)
                                                .Where(
                                                        o => o.Items != null &&
                                                        !o.Items.GetProducts().Any(p => p.Sku == _article));

                TryAddCommentByOrderExternalData(orders);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Returns true if at least one order got a user bound or a commented product added. All
        /// orders share one try block, so an exception on one order ends the loop and returns the
        /// value gathered so far.
        /// </summary>
        private bool TryAddCommentByOrderExternalData(IEnumerable<IOrder> orders)
        {
            bool result = false;

            try
            {
                foreach (var item in orders)
                {
                    // получаем текущий заказ для последующих изменений.
                    var order = OperationService.GetOrderById(item.Id);
                    // проверяем содержится ли валидный номер телефона или карты в дополнительных данных заказа.
                    var cardOrPhoneNumber = OperationService.TryGetOrderExternalDataByKey(order, _checkinScannedValueKey);

                    UserData userData = null;
                    // A null or empty value means nothing was stored for this order, so the order
                    // is passed over.
                    if (!string.IsNullOrEmpty(cardOrPhoneNumber))
                    {
                        CheckInType checkInType;

                        // Phone is tried before card, so a value that passes both checks is
                        // treated as a phone number. A value that passes neither is skipped and
                        // stays in the order's external data.
                        if (PhoneValidate(cardOrPhoneNumber))
                        {
                            userData = _sailPlayUserService.GetUserDataByPhone(cardOrPhoneNumber);
                            checkInType = CheckInType.Phone;
                        }
                        else if (CardValidate(cardOrPhoneNumber))
                        {
                            userData = _sailPlayUserService.GetUserData(cardOrPhoneNumber);
                            checkInType = CheckInType.Card;
                        }
                        else
                        {
                            continue;
                        }

                        // Only a non-null response with Ok status changes the order. Any other
                        // outcome leaves the stored number in place, so the next tick tries it
                        // again.
                        if (userData != null && userData.Status == Clients.SailPlay.Enums.ResponceStatus.Ok)
                        {
                            var orderUserData = _orderUserService.GetUserData(order, false);

                            // The match uses UserData's == operator. When it reports a match, no
                            // user is bound and the stored number is not deleted from the external
                            // data.
                            if (userData == orderUserData)
                            {
                                // у заказа уже назначен тот пользователь который расчитан по карте, нужно добавить комментарий.
                                _orderProductCommentService.AddCommentedProductToOrder(OperationService, order, userData);
                            }
                            else
                            {
                                // нужно привязать пользователя а так же удалить доп. данные.
                                _orderUserService.AddUser(order, userData, checkInType, OperationService);

                                // т.к в методе выше _order был внутри помечен как недейсвительный - нужно обновить.
                                order = OperationService.GetOrderById(order.Id);

                                // удаляем доп.данные, с ключом _checkinScannedValueKey т.к. они больше не нужны.
                                OperationService.DeleteOrderExternalData(_checkinScannedValueKey, order, _credentials);
                            }
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }

            return result;
        }

        private bool PhoneValidate(string phoneNumber) => _validateService.Phone(phoneNumber);

        /// <summary>
        /// Passes the range string read at construction to the validate service together with the
        /// candidate card number.
        /// </summary>
        private bool CardValidate(string cardNumber) => _validateService.Card(cardNumber, _rangeCountCharCardNumber);
    }
}
