namespace Plugin.App.Models.SailPlay;

/// <summary>
/// Предпочтение гостя: маркетинговое действие промокода SailPlay
/// </summary>
public class PreferenceItem
{
    public string Name { get; set; }

    /// <summary>
    /// Псевдоним действия: артикул блюда iiko
    /// </summary>
    public string Alias { get; set; }

    public string Description { get; set; }

    public int Id { get; set; }

    public string PromoCode { get; set; }
}
