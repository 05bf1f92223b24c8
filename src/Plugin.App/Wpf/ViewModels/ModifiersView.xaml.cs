namespace Plugin.App.Wpf.Views;

/// <summary>
/// Окно выбора модификатора
/// </summary>
public partial class ModifiersView
{
    public ModifiersView() => InitializeComponent();
}
