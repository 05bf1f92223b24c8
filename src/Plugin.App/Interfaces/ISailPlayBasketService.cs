namespace Plugin.App.Interfaces;

/// <summary>
/// Номенклатура SailPlay
/// </summary>
public interface ISailPlayBasketService
{
    /// <summary>
    /// Отправляет блюда iiko в SailPlay
    /// </summary>
    void SendNomenclature();
}
