/*
 * Resolves the stock entry view model outside the designer and initializes it when the control
 * loads. It disposes the view model when the hosting window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class StockEntryView : UserControl
{
    /// <summary>
    /// Stays null in the designer, but no Loaded handler is attached there, so the handlers never
    /// read it.
    /// </summary>
    private readonly StockEntryViewModel _viewModel = null!;

    public StockEntryView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        _viewModel = ServiceLocator.GetRequiredService<StockEntryViewModel>();
        DataContext = _viewModel;
        Loaded += StockEntryView_Loaded;
    }

    /// <summary>Initialization runs once however often Loaded fires; the view model is disposed with its window.</summary>
    private async void StockEntryView_Loaded(object? sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } owner)
        {
            // Detaching before attaching leaves one Closed subscription even when Loaded fires
            // again in the same window.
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
