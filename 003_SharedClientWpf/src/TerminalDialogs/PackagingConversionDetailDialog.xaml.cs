using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Hosts the packaging-conversion (CE) document editor: initialises it when shown, closes when it
/// asks to, and disposes it when closed, which releases the document lease.
/// </summary>
public partial class PackagingConversionDetailDialog : TerminalDialog
{
    public PackagingConversionDetailDialog(Guid? documentId)
    {
        var viewModel = new PackagingConversionDetailViewModel(documentId) { Window = this };
        viewModel.RequestClose += Close;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await viewModel.EnsureInitializedAsync();
        Closed += async (_, _) => await viewModel.DisposeAsync();
    }
}
