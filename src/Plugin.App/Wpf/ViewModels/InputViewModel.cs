using System;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Модель представления ввода одного значения и одного действия над ним
/// </summary>
public class InputViewModel : ReactiveObject, IRoutableViewModel
{
    /// <param name="apply">Действие над значением; возвращает сообщение о результате</param>
    public InputViewModel(IScreen screen, string title, string value, Func<string, string> apply)
    {
        HostScreen = screen;
        Title = title;
        Value = value;

        ApplyCommand = ReactiveCommand.Create(() => { StatusMessage = apply(Value); });
        ApplyCommand.ThrownExceptions.Subscribe(ex => StatusMessage = ex.Message);
        BackCommand = ReactiveCommand.Create(() => { HostScreen.Router.NavigateBack.Execute().Subscribe(); });
    }

    /// <inheritdoc />
    public string UrlPathSegment => "InputView";

    /// <inheritdoc />
    public IScreen HostScreen { get; }

    public string Title { get; }

    /// <summary>
    /// Введенное значение
    /// </summary>
    [Reactive]
    public string Value { get; set; }

    /// <summary>
    /// Сообщение о результате действия
    /// </summary>
    [Reactive]
    public string StatusMessage { get; set; }

    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }

    public ReactiveCommand<Unit, Unit> BackCommand { get; }
}
