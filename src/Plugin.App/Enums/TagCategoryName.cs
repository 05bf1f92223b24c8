namespace Plugin.App.Enums;

/// <summary>
/// Категория тегов SailPlay
/// </summary>
public enum TagCategoryName
{
    Visible,
    Manual
}
