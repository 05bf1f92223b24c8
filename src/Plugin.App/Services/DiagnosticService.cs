/*
 * Builds the plugin's diagnostic checks anew each time they are requested. The first check passes
 * while the configuration does not disable the plugin. The next two pass when payment types with
 * the configured points and discount names exist. The last check forces a fresh request for the
 * Visible tag category and passes when that request returns a list, not null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.App.Services;

/// <summary>
/// Диагностика плагина
/// </summary>
public sealed class DiagnosticService : IDiagnosticService
{
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly IOrderPaymentService _paymentService;
    private readonly ISailPlayUserService _sailPlayUserService;

    public DiagnosticService(
        [NotNull] RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        [NotNull] IOrderPaymentService paymentService,
        [NotNull] ISailPlayUserService sailPlayUserService)
    {
        _configurationService = configurationService;
        _paymentService = paymentService;
        _sailPlayUserService = sailPlayUserService;
    }

    public IEnumerable<DiagnosticItem> GetDiagnosticItems() => new[]
    {
        new DiagnosticItem { Name = "Плагин включен", Success = !_configurationService.Get().PluginDisabled },
        new DiagnosticItem { Name = "Тип оплаты баллами SailPlay", Success = _paymentService.GetPointPaymentType() != null },
        new DiagnosticItem { Name = "Тип оплаты скидкой SailPlay", Success = _paymentService.GetDiscountPaymentType() != null },
        new DiagnosticItem { Name = "SailPlay отвечает", Success = _sailPlayUserService.GetCategoryTags(TagCategoryName.Visible, true) != null }
    };
}
