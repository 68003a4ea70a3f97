using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// The RM (goods receipt) editor: a new receipt (both ids null), a new one from a delivery note
/// (<c>fromDocumentId</c>), or a stored one (<c>documentId</c>), edited or, when it is finished or leased
/// elsewhere, only shown. Closing it releases the document's lease.
/// </summary>
public partial class DocumentRMDetailDialog : TerminalDialog
{
    private readonly DocumentRMDetailViewModel _viewModel;

    public DocumentRMDetailDialog(Guid? documentId, Guid? fromDocumentId)
    {
        _viewModel = new DocumentRMDetailViewModel(documentId, fromDocumentId);
        // Deferred to the dialog's own message loop, so a failed load can close it even before it shows.
        _viewModel.RequestClose += () => Dispatcher.InvokeAsync(Close);
        DataContext = _viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await _viewModel.EnsureInitializedAsync();
        Closed += async (_, _) => await _viewModel.DisposeAsync();
    }
}
