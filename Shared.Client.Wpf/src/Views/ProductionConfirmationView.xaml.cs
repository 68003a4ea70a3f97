/*
 * Hosts the production confirmation screen. Outside design mode, it resolves its view model from
 * the service locator and sets it as the DataContext. It awaits the view model's
 * EnsureInitializedAsync every time the control raises Loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class ProductionConfirmationView : UserControl
{
    private readonly ProductionConfirmationViewModel _viewModel;

    public ProductionConfirmationView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            return;

        _viewModel = ServiceLocator.GetRequiredService<ProductionConfirmationViewModel>();
        DataContext = _viewModel;
        Loaded += ProductionConfirmationView_Loaded;
    }

    private async void ProductionConfirmationView_Loaded(object? sender, RoutedEventArgs e)
    {
        // Guards the design-mode case, in which the constructor left the field unassigned.
        if (_viewModel is null)
            return;

        await _viewModel.EnsureInitializedAsync();
    }
}
