namespace Plugin.App.Models.Configs;

/// <summary>
/// Конфигурация плагина SailPlay
/// </summary>
public class SailPlayPluginConfig
{
    /// <summary>
    /// Плагин выключен
    /// </summary>
    public bool PluginDisabled { get; set; }

    /// <summary>
    /// Открывать лояльность без выбора действия, если гость уже в заказе
    /// </summary>
    public bool SkipActionChoice { get; set; }

    /// <summary>
    /// Вкл/выкл регистрацию гостей
    /// </summary>
    public bool RegistrationEnabled { get; set; }

    /// <summary>
    /// Допустимое кол-во символов в номере карты: "мин-макс" или одно число
    /// </summary>
    public string RangeCountCharCardNumber { get; set; }

    /// <summary>
    /// Правила отправки заказов в SailPlay
    /// </summary>
    public OrderHandlingRule OrderHandlingRule { get; set; } = new();

    /// <summary>
    /// Название типа оплаты iiko для баллов SailPlay
    /// </summary>
    public string PointsPaymentTypeName { get; set; }

    /// <summary>
    /// Название типа оплаты iiko для скидки SailPlay
    /// </summary>
    public string DiscountPaymentTypeName { get; set; }
}
