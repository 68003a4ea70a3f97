/*
 * Outside the designer, resolves the supplier receipt view model and makes it the DataContext.
 * Loading the control initializes it, and closing the owning window disposes it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class SupplierReceiptView : UserControl
{
    /// <summary>
    /// Stays null only in design mode, where the constructor returns before Loaded is hooked.
    /// </summary>
    private readonly SupplierReceiptViewModel _viewModel = null!;

    public SupplierReceiptView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        _viewModel = ServiceLocator.GetRequiredService<SupplierReceiptViewModel>();
        DataContext = _viewModel;
        Loaded += SupplierReceiptView_Loaded;
    }

    /// <summary>Initialization runs once however often Loaded fires; the view model is disposed with its window.</summary>
    private async void SupplierReceiptView_Loaded(object? sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } owner)
        {
            // Removing first keeps exactly one Closed handler, so the view model is disposed once
            // per window.
            owner.Closed -= OwnerWindow_Closed;
            owner.Closed += OwnerWindow_Closed;
        }

        await _viewModel.EnsureInitializedAsync();
    }

    private async void OwnerWindow_Closed(object? sender, EventArgs e)
    {
        await _viewModel.DisposeAsync();
    }
}
