namespace Plugin.App.Wpf.Views;

/// <summary>
/// Окно лояльности
/// </summary>
public partial class LoyaltyView
{
    public LoyaltyView() => InitializeComponent();
}
