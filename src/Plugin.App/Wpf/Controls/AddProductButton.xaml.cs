/*
 * Passes the Product dependency property on to the button's view model. The property-changed
 * callback copies each new value into the model, which the constructor creates after
 * InitializeComponent and sets as the inner Button's data context.
 */
using System.Windows;
using Plugin.App.Models.SailPlay;

namespace Plugin.App.Wpf.Controls;

/// <summary>
/// Кнопка добавления блюда в заказ
/// </summary>
public partial class AddProductButton
{
    public static readonly DependencyProperty ProductProperty = DependencyProperty.Register(
        nameof(Product), typeof(AddProductItem), typeof(AddProductButton),
        new PropertyMetadata(null, (button, e) => ((AddProductButton)button)._viewModel.Product = (AddProductItem)e.NewValue));

    private readonly AddProductButtonViewModel _viewModel;

    public AddProductButton()
    {
        InitializeComponent();
        _viewModel = new AddProductButtonViewModel(this);
        Button.DataContext = _viewModel;
    }

    public AddProductItem Product
    {
        get => (AddProductItem)GetValue(ProductProperty);
        set => SetValue(ProductProperty, value);
    }
}
