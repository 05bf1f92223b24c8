namespace Plugin.App.Services.SailPlay;

using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Enums;
using Extensions;
using Extensions.SailPlay;
using Helpers;
using Interfaces;
using LazyCache;
using Models.SailPlay;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using RestSharp;
using Sdk.Interfaces;
using Serilog;
using static Helpers.OrderNumSailPlayHelper;

/// <summary>
/// Сервис для расчетов лояльности
/// </summary>
public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
{
    /// <summary>
    /// Логгер.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Кэш приложения.
    /// </summary>
    private readonly IAppCache _appCache;

    /// <summary>
    /// Учетные данные пользователя для дальнейшей авторизации в Syrve.
    /// </summary>
    private readonly ICredentials _credentials;

    /// <summary>
    /// Клиент промокодов SailPlay Loyalty.
    /// </summary>
    private readonly IPromocodeClient _promocodeClient;

    /// <summary>
    /// Сервис по работе с платежами по заказу.
    /// </summary>
    private readonly IOrderPaymentService _paymentService;

    /// <summary>
    /// Сервис по получению информации о клиенте по заказу.
    /// </summary>
    private readonly IOrderUserService _orderService;

    /// <summary>
    /// Сервис оперативных действий.
    /// </summary>
    private readonly IOperationService _operationService;

    /// <summary>
    /// Клиент покупок SailPlay Loyalty.
    /// </summary>
    private readonly IPurchaseClient _purchaseClient;

    /// <summary>
    /// Сервис по работе с доп. атрибутами SailPlay Loyalty.
    /// </summary>
    private readonly ISailPlayAttributesService _attributesService;

    /// <summary>
    /// Сервис по работе с пользователями SailPlay Loyalty.
    /// </summary>
    private readonly ISailPlayUserService _sailPlayUserService;

    /// <summary>
    /// Сервис по работе с купонами в заказе.
    /// </summary>
    private readonly IOrderCouponService _orderCouponService;

    /// <summary>
    /// Сервис по получению доп. данных в заказе.
    /// </summary>
    private readonly ISafeExternalDataService _externalDataService;
    
    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="logger">Логгер.</param>
    /// <param name="appCache">Кэш приложения.</param>
    /// <param name="credentials">Учетные данные.</param>
    /// <param name="promocodeClient">Клиент работы с промокодами.</param>
    /// <param name="paymentService">Сервис по работе с платежами заказа.</param>
    /// <param name="orderService">Сервис по работе с клиентом заказа.</param>
    /// <param name="operationService">Сервис по работе с оперативными действиями.</param>
    /// <param name="purchaseClient">Клиент покупок SailPlay Loyalty.</param>
    /// <param name="attributesService">Сервис по работе с доп. атрибутами SailPlay Loyalty.</param>
    /// <param name="sailPlayUserService">Сервис по работе с пользователями SailPlay Loyalty.</param>
    /// <param name="orderCouponService">Сервис по работе с купонами в заказе.</param>
    /// <param name="externalDataService">Сервис по получению доп. данных в заказе.</param>
    public LoyaltySailPlayService(ILogger logger, IAppCache appCache, ICredentials credentials,
        IPromocodeClient promocodeClient, IOrderPaymentService paymentService, IOrderUserService orderService,
        IOperationService operationService, IPurchaseClient purchaseClient,
        ISailPlayAttributesService attributesService, ISailPlayUserService sailPlayUserService,
        IOrderCouponService orderCouponService, ISafeExternalDataService externalDataService)
    {
        _logger = logger;
        _appCache = appCache;
        _credentials = credentials;
        _promocodeClient = promocodeClient;
        _paymentService = paymentService;
        _orderService = orderService;
        _operationService = operationService;
        _purchaseClient = purchaseClient;
        _attributesService = attributesService;
        _sailPlayUserService = sailPlayUserService;
        _orderCouponService = orderCouponService;
        _externalDataService = externalDataService;
    }

    /// <summary>
    /// Перезаписать сумму списания баллов на бонусы и применение бонусов на скидки.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <param name="operationService">Сервис оперативных действий.</param>
    public void AddOrUpdatePayments(IOrder order, IOperationService operationService)
    {
        order = operationService.GetOrderById(order.Id);

        // Existing points and discount payments are removed before recalculating, so the new items
        // replace the old ones instead of being added on top of them.
        if (_paymentService.GetPointsCount(order) > 0)
        {
            IPaymentType pointsType = _paymentService.GetPointPaymentType();
            // First throws if no payment of this type exists; this relies on a positive points
            // count implying that such a payment is present.
            IPaymentItem? payment = order.Payments.First(item => item.Type.Id == pointsType.Id);
            operationService.DeletePaymentItem(payment, order, _credentials);
        }

        // The order snapshot does not reflect the deletion just made, so it is fetched again
        // before each further step.
        order = operationService.GetOrderById(order.Id);
        if (_paymentService.GetDiscountCount(order) > 0)
        {
            IPaymentType discountType = _paymentService.GetDiscountPaymentType();
            IPaymentItem? payment = order.Payments.First(item => item.Type.Id == discountType.Id);
            operationService.DeletePaymentItem(payment, order, _credentials);
        }

        order = operationService.GetOrderById(order.Id);

        CalcData? calc = GetCalc(order);
        if (calc is null)
        {
            // A missing calculation is reported to callers as a timeout, before any payment is
            // added.
            throw new TimeoutException();
        }

        // Discount is the cart total before minus after SailPlay pricing. For positions priced 500
        // and 300 with new prices 450 and 270, it is 800 - 720 = 80.
        decimal oldPrice = calc.Cart.Positions.Sum(i => i.Price);
        decimal newPrice = calc.Cart.Positions.Sum(i => i.NewPrice);
        decimal discount = oldPrice - newPrice;
        // Points come from the provisional value stored by AddProvisionalPoints, not from the
        // calculation. If nothing was stored, this is 0 and no points payment is added.
        decimal points = GetProvisionalPoints(order);

        _logger.Information("Old SailPlay cart price for order {Number}:{Id} is: {OldPrice}", order.Number, order.Id, oldPrice);
        _logger.Information("New cart price from SailPlay: {NewPrice}", newPrice);
        _logger.Information("Sum of points for substitution in receipt: {Points}", points);
        _logger.Information("Estimated discount amount for substitution in receipt: {Discount}", discount);

        // Both payments go into one edit session and are submitted together. AddPoints and
        // AddDiscount skip non-positive amounts and only log their own failures.
        IEditSession editSession = operationService.CreateEditSession();
        order = operationService.GetOrderById(order.Id);
        AddPoints(order, points, editSession);
        AddDiscount(order, discount, editSession);
        try
        {
            operationService.SubmitChanges(_credentials, editSession);
            // After submitting, each payment's sum is set again to the computed value. FixingSum
            // ignores zero sums and swallows its own errors.
            FixingSum(points, _paymentService.GetPointPaymentType().Id, order, operationService, _credentials);
            FixingSum(discount, _paymentService.GetDiscountPaymentType().Id, order, operationService, _credentials);
            order = operationService.GetOrderById(order.Id);
        }
        catch (InvalidOperationException e)
        {
            _logger.Information(e.Message);
        }

        LogHelper.LogAppliedDiscounts(_logger, _operationService, _paymentService, order, discount, points);
    }

    /// <summary>
    /// Исправление сумм платежей.
    /// </summary>
    /// <param name="sum">Сумма.</param>
    /// <param name="paymentTypeId">Идентификатор платежа.</param>
    /// <param name="order">Заказ.</param>
    /// <param name="operationService">Сервис оперативных действий.</param>
    /// <param name="credentials">Учетные данные пользователя для дальнейшей авторизации в Syrve.</param>
    private void FixingSum(decimal sum, Guid paymentTypeId, IOrder order,
        IOperationService operationService, ICredentials credentials)
    {
        try
        {
            // Nothing is changed for a zero sum, because no payment was added for it.
            if (sum == 0)
            {
                return;
            }

            order = operationService.GetOrderById(order.Id);

            IPaymentItem? payment = order.Payments.FirstOrDefault(entity => entity.Type.Id.Equals(paymentTypeId));
            if (payment is null)
            {
                return;
            }

            IEditSession editSession = operationService.CreateEditSession();
            editSession.ChangePaymentItemSum(sum, 0, sum, payment, order);
            operationService.SubmitChanges(credentials, editSession);
        }
        catch (Exception exception)
        {
            _logger.Information("Failed to fixing sum discount or point:\r\n{0}", exception.Message);
        }
    }

    /// <summary>
    /// Сохранить временное кол-во баллов для траты.
    /// </summary>
    /// <param name="points">Кол-во баллов.</param>
    /// <param name="order">Заказ.</param>
    public void AddProvisionalPoints(decimal points, IOrder order)
    {
        // The lock makes the read of the maximum, the clamping and the write one step for
        // concurrent callers.
        lock (_appCache)
        {
            // Only the upper bound is enforced. A request of 300 with a maximum of 250 stores 250.
            // If the calculation is unavailable the maximum is 0, so 0 is stored.
            decimal maxPoints = GetPointsMax(order);
            points = points > maxPoints ? maxPoints : points;
            _appCache.Add(GetProvisionalPointsCacheKey(order), points);
        }
    }

    /// <summary>
    /// Получить временное кол-во баллов для траты.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Баллы.</returns>
    public decimal GetProvisionalPoints(IOrder order)
    {
        lock (_appCache)
        {
            return _appCache.Get<decimal>(GetProvisionalPointsCacheKey(order));
        }
    }

    /// <summary>
    /// Очистить временное кол-во баллов для траты.
    /// </summary>
    /// <param name="order">Заказ.</param>
    public void ClearProvisionalPoints(IOrder order)
    {
        lock (_appCache)
        {
            _appCache.Remove(GetProvisionalPointsCacheKey(order));
        }
    }

    /// <summary>
    /// Получить промокоды SailPlay Loyalty.
    /// </summary>
    /// <param name="userIdParam">Идентификатор клиента.</param>
    /// <returns>Список промокодов.</returns>
    public List<PreferenceItem>? GetPreference(KeyValuePair<UserIdParam, object> userIdParam)
    {
        RestResponse<PromocodesResponceContent>? result = _promocodeClient.GetPromocodesForUser(userIdParam);
        if (result is null)
        {
            return null;
        }

        // Any failure (no response, a non-200 status, an empty body or a non-success status)
        // yields null rather than an empty list.
        if (!result.StatusCode.Equals(System.Net.HttpStatusCode.OK))
        {
            return null;
        }

        if (result.Data is null)
        {
            return null;
        }

        if (!result.Data.Status.Equals(ResponceStatus.Success))
        {
            return null;
        }

        // marketingActionList - List из элементов которые являются Items для списка выбора блюд, т.е. список МХ
        List<MarketingAction> marketingActionList = result.Data.Promocodes.Where(q => q.PossibleMarketingAction.Any())
            .SelectMany(s => s.PossibleMarketingAction).ToList();

        // Each item carries the number of the promocode it was found under, so one marketing
        // action can appear once for each promocode that offers it.
        List<PreferenceItem> promocodeList = result.Data.Promocodes.SelectMany(s =>
            marketingActionList.Where(q => s.PossibleMarketingAction.Contains(q)).Select(p => new PreferenceItem
            {
                Name = p.Name,
                Alias = p.Alias,
                Description = p.Description,
                Id = p.Id,
                PromoCode = s.Number
            })).ToList();

        _logger.Information(string.Format("{0} from {1} {2}:\r\n{3}",
            nameof(GetPreference), userIdParam.Key, userIdParam.Value, promocodeList.ToJson(Formatting.Indented)));

        return promocodeList;
    }

    /// <summary>
    /// Получить данные о расчете в SailPlay Loyalty.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <param name="includeWriteOff">Вычислять списание баллов?</param>
    /// <param name="forceRequestTimeout">Разрешить запрос в SailPlay Loyalty при отсутствии данных в кэше?</param>
    /// <returns>Данные расчета в SailPlay Loyalty.</returns>
    public CalcData? GetCalc(IOrder order, bool includeWriteOff = false, int? forceRequestTimeout = null)
    {
        // The order is fetched again by id; if it no longer exists, there is nothing to calculate.
        order = _operationService.TryGetOrderById(order.Id);
        if (order == null)
        {
            return null;
        }

        string key = GetCalcCacheKey(order);
        // With a timeout given, SailPlay is always asked, bypassing the cache. A successful answer
        // is cached for two minutes; any other outcome falls back to whatever is still cached,
        // which may be null.
        if (forceRequestTimeout != null)
        {
            Dictionary<CalcParam, object> calcParams = BuildCalcParams(order, includeWriteOff);
            CalcData? calc = _purchaseClient.Calc(calcParams, forceTimeout: forceRequestTimeout)?.Data;

            if (calc is not null && calc.Status == ResponceStatus.Success)
            {
                _appCache.Add(key, calc, TimeSpan.FromMinutes(2));
                LogCalcData(order, calc, key);

                return calc;
            }

            _logger.Debug(
                "Calc request for order {OrderNumber}:{OrderId} did not complete within timeout {Timeout}",
                order.Number, order.Id, forceRequestTimeout);
            calc = _appCache.Get<CalcData?>(key);

            if (calc is not null)
            {
                _logger.Information(
                    "Calc data for order {OrderNumber}:{OrderId} was taken from cache with key {CacheKey}",
                    order.Number, order.Id, key);
            }
            else
            {
                _logger.Information(
                    "Calc data for order {OrderNumber}:{OrderId} was not found in cache by key {CacheKey}, returning empty result",
                    order.Number, order.Id, key);
            }

            return calc;
        }

        return _appCache.GetOrAdd<CalcData>(key, entry =>
        {
            Dictionary<CalcParam, object> calcParams = BuildCalcParams(order, includeWriteOff);
            CalcData? calc = _purchaseClient.Calc(calcParams).Data;

            if (calc is not null && calc.Status == ResponceStatus.Success)
            {
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(2);
                LogCalcData(order, calc, key);

                return calc;
            }

            // A failed calculation expires at once, so null is not kept in the cache and the next
            // call asks SailPlay again instead of reusing the failure.
            entry.AbsoluteExpiration = DateTimeOffset.Now;
            return null;
        });
    }

    private Dictionary<CalcParam, object> BuildCalcParams(IOrder order, bool includeWriteOff = false)
    {
        Dictionary<CalcParam, object> dictionary = new()
        {
            { CalcParam.Cart, order.Items.GetCart() },
            { CalcParam.Mode, 1 },
            { CalcParam.Coupons, _orderCouponService.GetCoupons(order).ToArray() },
            { CalcParam.PurchaseAttributes, _attributesService.GetOrderAttributes(order) }
        };

        if (includeWriteOff)
        {
            decimal pointsMax = _paymentService.GetPointsCount(order);
            if (pointsMax >= 0)
            {
                // The current points payment is truncated to whole points, so 150.7 is sent as
                // 150.
                dictionary.Add(CalcParam.WriteOffPoints, (int)pointsMax);
            }
        }

        string accountNumber = _orderService.GetUserPhone(order);
        string cardNumber = _orderService.GetUserCard(order);
        // At most one customer identifier is sent, chosen by check-in type; for any other type the
        // calculation runs without a customer.
        CheckInType checkinType = order.GetCheckinType(accountNumber, cardNumber, _externalDataService, _logger);
        if (checkinType == CheckInType.Card)
        {
            dictionary.Add(CalcParam.CardNumber, cardNumber);
        }
        else if (checkinType == CheckInType.Phone)
        {
            dictionary.Add(CalcParam.PhoneNumber, accountNumber);
        }

        return dictionary;
    }

    /// <summary>
    /// Получить предполагаемую скидку из SailPlay Loyalty.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Разница в сумме чека с плагином и без него.</returns>
    public decimal GetEstimatedDiscount(IOrder order)
    {
        CalcData? calc = GetCalc(order);
        if (calc == null)
        {
            // No calculation, cart or positions means no discount, rather than an error.
            return 0;
        }

        if (calc.Cart == null)
        {
            return 0;
        }

        if (calc.Cart.Positions == null)
        {
            return 0;
        }

        decimal oldPrice = calc.Cart.Positions.Sum(i => i.Price);
        decimal newPrice = calc.Cart.Positions.Sum(i => i.NewPrice);
        decimal discount = oldPrice - newPrice;

        _logger.Information("Old SailPlay cart price for order {Number}:{Id} is: {OldPrice}", order.Number, order.Id, oldPrice);
        _logger.Information("New cart price from SailPlay: {NewPrice}", newPrice);
        _logger.Information("Estimated discount amount for substitution in receipt: {Discount}", discount);

        return discount;
    }

    /// <summary>
    /// Получить максимально доступное кол-во баллов для включения в расчет заказа с применением промокода в SailPlay Loyalty.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Кол-во баллов.</returns>
    public decimal GetPointsMax(IOrder order)
    {
        CalcData? calc = GetCalc(order);
        if (calc == null)
        {
            return 0;
        }

        if (calc.Cart == null)
        {
            return 0;
        }

        // The maximum comes from the cached calculation and is 0 whenever no calculation or cart
        // is available.
        return calc.Cart.TotalDiscountPointsMaxForUser;
    }

    /// <summary>
    /// Статус проверки промокода.
    /// </summary>
    public enum PromocodeStatus
    {
        Ok,
        NotFound,
        NotAvailable
    }

    /// <summary>
    /// Проверить промокод в SailPlay Loyalty.
    /// </summary>
    /// <param name="promocode">Промокод.</param>
    /// <param name="phone">Номер телефона.</param>
    /// <returns>Статус промокода:<ul>
    /// <li><cref>Ok</cref> - промокод найден и его можно использовать.</li>
    /// <li><cref>NotFound</cref> - промокод не найден.</li>
    /// <li><cref>NotAvailable</cref> - промокод найден, но его нельзя использовать.</li>
    /// </ul></returns>
    public PromocodeStatus CheckPromocode(string promocode, string? phone = null)
    {
        var response = _promocodeClient.SearchPromocode(promocode, new(UserIdParam.Phone, phone));
        // RestSharp reports status 0 when no HTTP response was received; that case is treated as a
        // not-found promocode.
        if (response is not null && response.StatusCode is not 0)
        {
            var state = response.Data;
            if (state is null || state.Status is not ResponceStatus.Success)
            {
                return PromocodeStatus.NotFound;
            }

            // Codes are matched without regard to case, so "abc" finds "ABC".
            var promocodeInfo = state.Promocodes.FirstOrDefault(item => item.Number.Equals(promocode, StringComparison.OrdinalIgnoreCase));
            if (promocodeInfo is null)
            {
                return PromocodeStatus.NotFound;
            }

            if (!promocodeInfo.CanBeApplied)
            {
                return PromocodeStatus.NotAvailable;
            }

            return PromocodeStatus.Ok;
        }

        return PromocodeStatus.NotFound;
    }

    /// <summary>
    /// Удалить заказ в SailPlay Loyalty.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Ответ.</returns>
    public DeletedPurchaseResponceContent? DeleteOrder(IOrder order)
    {
        RestResponse<DeletedPurchaseResponceContent>? result = _purchaseClient.DeletePurchase(order.GetOrderNum());

        // A missing response or body both yield null; the caller cannot tell them apart.
        if (result is null)
        {
            return null;
        }

        if (result.Data is null)
        {
            return null;
        }

        return result.Data;
    }

    /// <summary>
    /// Отправить заказ в SailPlay Loyalty.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Ответ.</returns>
    public PurchaseResponceContent? SendOrder(IOrder order)
    {
        order = _operationService.TryGetOrderById(order.Id);

        Dictionary<CreatePurchaseParam, object> dictionary = new()
        {
            { CreatePurchaseParam.WriteOffPoints, (int)_paymentService.GetPointsCount(order) },
            { CreatePurchaseParam.PurchaseNumber, order.GetOrderNum() },
            { CreatePurchaseParam.CouponCodes, _orderCouponService.GetCoupons(order).ToArray() },
            { CreatePurchaseParam.Cart, order.Items.GetCart() },
            { CreatePurchaseParam.CalcMode, 1 },
            { CreatePurchaseParam.PurchaseAttributes, _attributesService.GetOrderAttributes(order) },
        };

        string accountNumber = _orderService.GetUserPhone(order);
        string cardNumber = _orderService.GetUserCard(order);
        CheckInType checkinType = order.GetCheckinType(accountNumber, cardNumber, _externalDataService, _logger);
        // When the check-in type is neither card nor phone, the default pair is passed as the user
        // identifier.
        KeyValuePair<UserIdParam, object> userIdParam = default;
        if (checkinType == CheckInType.Card)
        {
            userIdParam = new(UserIdParam.Card, cardNumber);
        }
        else if (checkinType == CheckInType.Phone)
        {
            userIdParam = new(UserIdParam.Phone, accountNumber);
        }

        RestResponse<PurchaseResponceContent>? result = _purchaseClient.CreatePurchase(dictionary, userIdParam);

        if (result is null)
        {
            return null;
        }

        if (result.Data is null)
        {
            return null;
        }

        // The check-in is cancelled only after SailPlay returned a purchase body. If the request
        // fails, the check-in stays in place.
        if (checkinType == CheckInType.Card)
        {
            _sailPlayUserService.CancelCheckInByCard(cardNumber);
        }
        else if (checkinType == CheckInType.Phone)
        {
            _sailPlayUserService.CancelCheckInByPhone(accountNumber);
        }

        return result.Data;
    }

    private void LogCalcData(IOrder order, CalcData calc, string key)
    {
        // This message is also written on the path where the cache entry is set by GetOrAdd.
        _logger.Information("Calc data for order {OrderNumber}:{OrderId} was added to cache with key {CacheKey}",
            order.Number, order.Id, key);
        _logger.Information("Calc data for order {OrderNumber}:{OrderId} contained: total_points = {TotalPoints}",
            order.Number, order.Id, calc.Cart.TotalPoints);
    }

    /// <summary>
    /// Добавить платёж в заказ в качестве скидки.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <param name="discount">Значение скидки.</param>
    /// <param name="editSession">Сессия изменений.</param>
    private void AddDiscount(IOrder order, decimal discount, IEditSession editSession)
    {
        if (discount > 0)
        {
            try
            {
                IPaymentType discountPaymentType = _paymentService.GetDiscountPaymentType();

                // Each payment gets a new GUID as custom data, so every added item is distinct. A
                // failure is logged and the session is submitted without this item.
                editSession.AddPaymentItem(
                    discount,
                    new ExternalPaymentItemAdditionalData
                    {
                        CustomData = Guid.NewGuid().ToString()
                    },
                    discountPaymentType,
                    order);
                _logger.Information("A discount was added to the order in the amount of: {Discount}", discount);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to add discount: {ErrorMessage}", exception.Message);
            }
        }
    }

    /// <summary>
    /// Добавить платёж в заказ в виде бонуса.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <param name="points">Кол-во бонусов.</param>
    /// <param name="editSession">Сессия изменений.</param>
    private void AddPoints(IOrder order, decimal points, IEditSession editSession)
    {
        if (points > 0)
        {
            try
            {
                IPaymentType pointPaymentType = _paymentService.GetPointPaymentType();
                // Same as the discount: a fresh GUID per item, and errors are logged without
                // stopping the submission.
                editSession.AddPaymentItem(
                   points,
                    new ExternalPaymentItemAdditionalData
                    {
                        CustomData = Guid.NewGuid().ToString()
                    },
                    pointPaymentType,
                    order);
                _logger.Information("A bonus type has been added to the order in the amount of: {Points}", points);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to add bonus points: {ErrorMessage}", exception.Message);
            }
        }
    }

    /// <summary>
    /// Получить ключ для сохранения микроинкрементированных баллов в кэше.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Ключ.</returns>
    private string GetProvisionalPointsCacheKey(IOrder order)
    {
        // The order is fetched again so the key uses its current sum and customers.
        order = _operationService.GetOrderById(order.Id);

        // The key includes the first customer id and FullSum. After the sum or the customer
        // changes, the stored points can no longer be found and reading them gives 0.
        return
            $"Provisional points {order.Id} {order.CustomerIds?.FirstOrDefault()} {order.FullSum}";
    }

    /// <summary>
    /// Получить ключ для сохранения данных в кэше.
    /// </summary>
    /// <param name="order">Заказ.</param>
    /// <returns>Ключ.</returns>
    private string GetCalcCacheKey(IOrder order)
    {
        string phone = _orderService.GetUserPhone(order);
        string card = _orderService.GetUserCard(order);

        // Every input that changes the calculation (customer phone, card, order sum and coupon
        // list) is part of the key, so changing any of them forces a fresh calculation instead of
        // reusing a cached one.
        return
            $"GetCalc {order.Id} {phone} {card} {order.FullSum} ({string.Join(",", _orderCouponService.GetCoupons(order).ToArray())})";
    }
}
