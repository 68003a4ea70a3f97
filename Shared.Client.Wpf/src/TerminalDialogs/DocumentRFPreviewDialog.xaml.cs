using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Shows one supplier delivery note (RF) with its lines; ShowDialog returns true when it is accepted.</summary>
public partial class DocumentRFPreviewDialog : TerminalDialog
{
    public DocumentRFPreviewDialog(Guid documentId)
    {
        var viewModel = new DocumentRFPreviewViewModel(documentId) { Window = this };
        // Deferred to the dialog's own message loop, so a failed load can close it even before it shows.
        viewModel.RequestClose += accepted => Dispatcher.InvokeAsync(() => DialogResult = accepted);
        DataContext = viewModel;
        Closed += (_, _) => viewModel.Dispose();
        InitializeComponent();
    }
}
