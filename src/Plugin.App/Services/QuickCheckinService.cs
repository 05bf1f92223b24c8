/*
 * Handles a scanned or typed value as a quick check-in code. A value that fails validation returns
 * false, so the caller can treat it as not handled. A valid code has the prefix removed, the rest
 * is parsed as a SailPlay user Id, and that guest is fetched. If the fetch fails, an error message
 * is shown and true is still returned, because the code was recognized. If it succeeds, the guest
 * is attached to the order and the loyalty view opens with OpenKind.QuickCheckin.
 */
using Clients.SailPlay.Enums;
using JetBrains.Annotations;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Services;

/// <summary>
/// Быстрая идентификация гостя по коду SailPlay
/// </summary>
public sealed class QuickCheckinService : IQuickCheckinService
{
    private readonly IValidateService _validateService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderUserService _orderUserService;
    private readonly IViewService _viewService;

    public QuickCheckinService(
        [NotNull] IValidateService validateService,
        [NotNull] ISailPlayUserService sailPlayUserService,
        [NotNull] IOrderUserService orderUserService,
        [NotNull] IViewService viewService)
    {
        _validateService = validateService;
        _sailPlayUserService = sailPlayUserService;
        _orderUserService = orderUserService;
        _viewService = viewService;
    }

    public bool TryHandleAndNavigate(string value, IOrder order, IViewManager viewManager,
        IOperationService operationService, IScreen screen)
    {
        if (!_validateService.QuickCheckin(value))
            return false;

        // The text after ValidateService.QuickCheckinPrefix is parsed as an int, and int.Parse
        // throws if that text is not a number.
        var userData = _sailPlayUserService.GetUserDataById(int.Parse(value.Substring(ValidateService.QuickCheckinPrefix.Length)));
        // A null response and a non-Ok status are handled the same way.
        if (userData?.Status != ResponceStatus.Ok)
        {
            operationService.AddErrorMessage("Не удалось получить информацию о госте.");
            return true;
        }

        // A guest with a phone is checked in by phone. Otherwise the check-in is by card, and that
        // choice decides which value AddUser searches clients by.
        var checkInType = string.IsNullOrEmpty(userData.Phone) ? CheckInType.Card : CheckInType.Phone;
        _orderUserService.AddUser(order, userData, checkInType, operationService);
        // The guest is attached before the loyalty view opens, so the view already finds a client
        // on the order.
        _viewService.ShowOrNavigateToLoyalty(screen, order, viewManager, operationService,
            new WindowOptions { OpenKind = OpenKind.QuickCheckin });
        return true;
    }
}
