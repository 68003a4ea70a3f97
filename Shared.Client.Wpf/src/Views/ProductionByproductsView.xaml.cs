/*
 * Hosts the production byproducts screen. In the constructor it resolves its view model and sets
 * it as the DataContext, skipping this in design mode. On each Loaded event it awaits
 * EnsureInitializedAsync.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class ProductionByproductsView : UserControl
{
    private readonly ProductionByproductsViewModel _viewModel;

    public ProductionByproductsView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            return;

        _viewModel = ServiceLocator.GetRequiredService<ProductionByproductsViewModel>();

        DataContext = _viewModel;
        Loaded += ProductionByproductsView_Loaded;
    }

    private async void ProductionByproductsView_Loaded(object? sender, RoutedEventArgs e)
    {
        // The view model is null only in design mode, where the constructor returned early.
        if (_viewModel is null)
            return;

        await _viewModel.EnsureInitializedAsync();
    }
}
