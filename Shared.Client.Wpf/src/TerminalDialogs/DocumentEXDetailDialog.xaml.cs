using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Edits or shows one shipment (EX); documentId null starts a new one, from the customer order fromDocumentId when
/// given. Closing the dialog disposes the view model, which releases the document's lease.
/// </summary>
public partial class DocumentEXDetailDialog : TerminalDialog
{
    public DocumentEXDetailDialog(Guid? documentId, Guid? fromDocumentId)
    {
        var viewModel = new DocumentEXDetailViewModel(documentId, fromDocumentId);
        viewModel.RequestClose += Close;
        DataContext = viewModel;
        InitializeComponent();
        Loaded += async (_, _) => await viewModel.EnsureInitializedAsync();
        Closed += async (_, _) => await viewModel.DisposeAsync();
    }
}
