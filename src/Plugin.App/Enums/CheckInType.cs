namespace Plugin.App.Enums;

/// <summary>
/// Способ идентификации гостя в заказе
/// </summary>
public enum CheckInType
{
    Unknown,
    Phone,
    Card
}
