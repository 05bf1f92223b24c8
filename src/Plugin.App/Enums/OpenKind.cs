namespace Plugin.App.Enums;

/// <summary>
/// Способ открытия окна лояльности
/// </summary>
public enum OpenKind
{
    QuickCheckin
}
