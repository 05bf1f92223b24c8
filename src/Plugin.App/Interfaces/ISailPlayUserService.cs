using System.Collections.Generic;
using Clients.SailPlay.Models;
using Plugin.App.Enums;

namespace Plugin.App.Interfaces;

/// <summary>
/// Гости SailPlay
/// </summary>
public interface ISailPlayUserService
{
    /// <summary>
    /// Гость по номеру карты (идентификация запоминается)
    /// </summary>
    UserData GetUserData(string card);

    /// <summary>
    /// Гость по номеру телефона (идентификация запоминается)
    /// </summary>
    UserData GetUserDataByPhone(string phone);

    UserData GetUserDataById(int id);

    /// <summary>
    /// Регистрация нового гостя по номеру телефона
    /// </summary>
    UserData Register(string phone);

    UserData AddCard(int userId, string card);

    void CancelCheckInByCard(string card);

    void CancelCheckInByPhone(string phone);

    List<Tag> GetCategoryTags(TagCategoryName category, bool forceUpdate);
}
