/*
 * Looks up, registers and tags SailPlay guests through the user client. Card and phone look-ups go
 * through the shared app cache, so a repeated check-in with the same value reuses the cached guest
 * until a CancelCheckIn method removes it or the cache expires it. Look-ups by id, registration
 * and card issue always call the client. Tag lists are cached per category.
 */
using System;
using System.Collections.Generic;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using JetBrains.Annotations;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using RestSharp;

namespace Plugin.App.Services;

/// <summary>
/// Гости SailPlay: идентификация гостя хранится в кэше до отправки его покупки
/// </summary>
public sealed class SailPlayUserService : ISailPlayUserService
{
    private readonly IUserClient _userClient;
    private readonly IAppCache _appCache;

    public SailPlayUserService([NotNull] IUserClient userClient, [NotNull] IAppCache appCache)
    {
        _userClient = userClient;
        _appCache = appCache;
    }

    public UserData GetUserData(string card) =>
        CheckIn(CardKey(card), () => _userClient.GetUserInfo(new(UserIdParam.Card, card)));

    public UserData GetUserDataByPhone(string phone) =>
        CheckIn(PhoneKey(phone), () => _userClient.GetUserInfo(new(UserIdParam.Phone, phone)));

    public UserData GetUserDataById(int id) => _userClient.GetUserInfoById(id).Data;

    public UserData Register(string phone) => _userClient.AddUser(phone).Data;

    public UserData AddCard(int userId, string card) => _userClient.AddCard(userId, card).Data;

    public void CancelCheckInByCard(string card) => _appCache.Remove(CardKey(card));

    public void CancelCheckInByPhone(string phone) => _appCache.Remove(PhoneKey(phone));

    public List<Tag> GetCategoryTags(TagCategoryName category, bool forceUpdate)
    {
        // The key contains the enum name, so each category gets its own entry. forceUpdate removes
        // that entry, so the GetOrAdd below asks SailPlay again.
        var key = $"SailPlay tags {category}";
        if (forceUpdate)
            _appCache.Remove(key);

        return _appCache.GetOrAdd(key, () => _userClient.GetTags(category.ToString()).Data);
    }

    /// <summary>
    /// Гость из кэша идентификаций; не найденный гость не запоминается
    /// </summary>
    private UserData CheckIn(string key, Func<RestResponse<UserData>> request) =>
        _appCache.GetOrAdd(key, entry =>
        {
            var userData = request().Data;
            // A null Data also lands here, because null?.Status is not Ok. Setting expiry to now
            // drops the entry, so a miss or failure is returned this once and the next check-in
            // with that card or phone calls SailPlay again.
            if (userData?.Status != ResponceStatus.Ok)
                entry.AbsoluteExpiration = DateTimeOffset.Now;

            return userData;
        });

    private static string CardKey(string card) => $"SailPlay check-in card {card}";

    private static string PhoneKey(string phone) => $"SailPlay check-in phone {phone}";
}
