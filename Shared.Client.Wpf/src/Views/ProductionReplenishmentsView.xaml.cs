/*
 * Hosts the production replenishments screen. The constructor resolves the view model through the
 * service locator and sets it as the DataContext, unless the designer is running. Every Loaded
 * event then awaits the view model's EnsureInitializedAsync.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class ProductionReplenishmentsView : UserControl
{
    private readonly ProductionReplenishmentsViewModel _viewModel;
    private readonly string _buffer = string.Empty;

    public ProductionReplenishmentsView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            return;

        _viewModel = ServiceLocator.GetRequiredService<ProductionReplenishmentsViewModel>();

        DataContext = _viewModel;
        Loaded += ProductionReplenishmentsView_Loaded;
    }

    private async void ProductionReplenishmentsView_Loaded(object? sender, RoutedEventArgs e)
    {
        // In design mode the constructor returns before assigning the view model, so this returns
        // without initializing.
        if (_viewModel is null)
            return;

        await _viewModel.EnsureInitializedAsync();
    }
}
