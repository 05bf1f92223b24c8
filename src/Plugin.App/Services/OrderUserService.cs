/*
 * Links an order to a front client matching a SailPlay guest, and finds that guest again from the
 * order. AddUser reuses or creates the client, attaches it to the order, and stores the check-in
 * type in the order's external data. GetUserData reads the client's main phone and card number,
 * lets GetCheckinType choose between them, and then asks the SailPlay user service by card or by
 * phone. A stored type wins over the client's data, so a guest checked in by phone is still looked
 * up by phone even if the client also has a card.
 */
using System;
using System.Linq;
using Clients.SailPlay.Models;
using JetBrains.Annotations;
using Plugin.App.Enums;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
/// Гость заказа: клиент iiko, связанный с гостем SailPlay
/// </summary>
public sealed class OrderUserService : IOrderUserService
{
    private readonly IOperationService _operationService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly ISafeExternalDataService _externalDataService;
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;

    public OrderUserService(
        [NotNull] IOperationService operationService,
        [NotNull] ISailPlayUserService sailPlayUserService,
        [NotNull] ISafeExternalDataService externalDataService,
        [NotNull] ICredentials credentials,
        [NotNull] ILogger logger)
    {
        _operationService = operationService;
        _sailPlayUserService = sailPlayUserService;
        _externalDataService = externalDataService;
        _credentials = credentials;
        _logger = logger;
    }

    public void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService)
    {
        var editSession = operationService.CreateEditSession();
        // The client search uses the card when the check-in is by card, and the phone otherwise.
        // The first match is reused, and a new client is created in the same edit session only
        // when nothing is found.
        var client = operationService.SearchClients(checkInType == CheckInType.Card ? userData.Card : userData.Phone).FirstOrDefault()
                     ?? editSession.CreateClient(userData.Name, userData.Phone, userData.Card);
        editSession.AddClientToOrder(client, order);
        operationService.SubmitChanges(_credentials, editSession);

        // The type is stored after SubmitChanges, on an order re-read by Id. Its enum name is what
        // GetCheckinType parses back with Enum.TryParse.
        operationService.AddOrderExternalData(SailPlayExtensions.CheckInTypeKey, checkInType.ToString(), false,
            operationService.GetOrderById(order.Id), _credentials);
        _logger.Information("Guest {Name} added to order {Number} by {CheckInType}", userData.Name, order.Number, checkInType);
    }

    /// <summary>
    /// The order is re-read, so a client added since the caller's snapshot is counted.
    /// </summary>
    public bool OrderHasClient(IOrder order, IOperationService operationService) =>
        operationService.GetOrderById(order.Id).CustomerIds.Any();

    public UserData GetUserData(IOrder order, bool forceUpdate)
    {
        var phone = GetUserPhone(order);
        var card = GetUserCard(order);
        // For example, with nothing stored and a client with both a card and a main phone, Card is
        // chosen.
        switch (order.GetCheckinType(phone, card, _externalDataService, _logger))
        {
            case CheckInType.Card:
                // forceUpdate first cancels the check-in that the user service remembers for this
                // card, so the next lookup is done again.
                if (forceUpdate)
                    _sailPlayUserService.CancelCheckInByCard(card);
                return _sailPlayUserService.GetUserData(card);
            case CheckInType.Phone:
                if (forceUpdate)
                    _sailPlayUserService.CancelCheckInByPhone(phone);
                return _sailPlayUserService.GetUserDataByPhone(phone);
            // Unknown returns null, so callers must handle an order without an identified guest.
            default:
                return null;
        }
    }

    /// <summary>
    /// Only the main phone is used. With no client or no main phone, the result is an empty string,
    /// which GetCheckinType treats as absent.
    /// </summary>
    public string GetUserPhone(IOrder order) =>
        GetClient(order)?.Phones.FirstOrDefault(phone => phone.IsMain)?.Value ?? string.Empty;

    public string GetUserCard(IOrder order) => GetClient(order)?.CardNumber ?? string.Empty;

    private IClient GetClient(IOrder order)
    {
        // FirstOrDefault yields Guid.Empty when the order has no customers, and that maps to a
        // null client.
        var clientId = _operationService.GetOrderById(order.Id).CustomerIds.FirstOrDefault();
        return clientId == Guid.Empty ? null : _operationService.GetClientById(clientId);
    }
}
