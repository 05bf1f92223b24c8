using System.Linq;
using System.Text.RegularExpressions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Wpf.Validators;

namespace Plugin.App.Services;

/// <summary>
/// Проверка введенных и отсканированных значений
/// </summary>
public sealed class ValidateService : IValidateService
{
    /// <summary>
    /// Префикс кода быстрой идентификации SailPlay, за ним следует идентификатор гостя
    /// </summary>
    public const string QuickCheckinPrefix = "SPQ";

    public bool Phone(string value) => new PhoneValidator().Validate(value).IsValid;

    public bool Card(string value, string range)
    {
        var bounds = range.Split('-');
        return value.All(char.IsDigit)
               && value.Length >= int.Parse(bounds[0])
               && value.Length <= int.Parse(bounds[bounds.Length - 1]);
    }

    public bool QuickCheckin(string value) => Regex.IsMatch(value, $@"^{QuickCheckinPrefix}\d+$");
}
