namespace Plugin.App.Wpf.Views;

/// <summary>
/// Окно ввода значения
/// </summary>
public partial class InputView
{
    public InputView() => InitializeComponent();
}
