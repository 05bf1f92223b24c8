/*
 * Finds the SailPlay points and discount payment types by the names in the configuration, and sums
 * the order's payments of each type. The configuration and the list of payment types are read
 * again on every call, so a changed name takes effect on the next call. DiagnosticService uses the
 * lookups to check that both types exist.
 */
using System.Linq;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Services;

/// <summary>
/// Платежи SailPlay в заказе: типы оплаты iiko по названиям из конфигурации
/// </summary>
public sealed class OrderPaymentService : IOrderPaymentService
{
    private readonly IOperationService _operationService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    public OrderPaymentService(
        [NotNull] IOperationService operationService,
        [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService)
    {
        _operationService = operationService;
        _configurationService = configurationService;
    }

    public IPaymentType GetPointPaymentType() => GetPaymentType(_configurationService.Get().PointsPaymentTypeName);

    public IPaymentType GetDiscountPaymentType() => GetPaymentType(_configurationService.Get().DiscountPaymentTypeName);

    public decimal GetPointsCount(IOrder order) => GetSum(order, GetPointPaymentType());

    public decimal GetDiscountCount(IOrder order) => GetSum(order, GetDiscountPaymentType());

    /// <summary>
    /// An exact name comparison is used, and null is returned when no type matches.
    /// </summary>
    private IPaymentType GetPaymentType(string name) =>
        _operationService.GetPaymentTypes().FirstOrDefault(type => type.Name == name);

    /// <summary>
    /// With a null payment type, no payment matches and the sum is 0. Two points payments of 100
    /// and 50 give 150.
    /// </summary>
    private static decimal GetSum(IOrder order, IPaymentType paymentType) =>
        order.Payments.Where(payment => payment.Type.Id == paymentType?.Id).Sum(payment => payment.Sum);
}
