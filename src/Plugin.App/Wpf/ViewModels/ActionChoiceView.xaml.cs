namespace Plugin.App.Wpf.Views;

/// <summary>
/// Окно выбора действия
/// </summary>
public partial class ActionChoiceView
{
    public ActionChoiceView() => InitializeComponent();
}
