namespace Plugin.App.Interfaces;

/// <summary>
/// Проверка введенных и отсканированных значений
/// </summary>
public interface IValidateService
{
    bool Phone(string value);

    /// <summary>
    /// Номер карты: только цифры, длина в диапазоне "мин-макс" или ровно N
    /// </summary>
    bool Card(string value, string range);

    /// <summary>
    /// Код быстрой идентификации гостя SailPlay
    /// </summary>
    bool QuickCheckin(string value);
}
