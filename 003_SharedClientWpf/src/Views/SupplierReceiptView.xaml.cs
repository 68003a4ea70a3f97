using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class SupplierReceiptView : UserControl
{
    public SupplierReceiptView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        var viewModel = ServiceLocator.GetRequiredService<SupplierReceiptViewModel>();
        DataContext = viewModel;

        // Initialization runs once however often Loaded fires; the view model is disposed with its window.
        Loaded += async (_, _) =>
        {
            if (Window.GetWindow(this) is { } owner)
                owner.Closed += async (_, _) => await viewModel.DisposeAsync();
            await viewModel.EnsureInitializedAsync();
        };
    }
}
