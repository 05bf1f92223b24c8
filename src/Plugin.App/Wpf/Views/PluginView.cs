using System.Windows.Controls;
using ReactiveUI;

namespace Plugin.App.Wpf.Views;

/// <summary>
/// Представление экрана плагина: его модель - контекст данных
/// </summary>
public class PluginView : UserControl, IViewFor
{
    public object ViewModel
    {
        get => DataContext;
        set => DataContext = value;
    }
}
