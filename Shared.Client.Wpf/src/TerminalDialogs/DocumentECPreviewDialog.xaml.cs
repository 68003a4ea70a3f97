using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Shows one customer order with what was delivered per line; true when the user chooses to ship it.</summary>
public partial class DocumentECPreviewDialog : TerminalDialog
{
    public DocumentECPreviewDialog(Guid documentId)
    {
        var viewModel = new DocumentECPreviewViewModel(documentId) { Window = this };
        viewModel.RequestClose += OnRequestClose;
        DataContext = viewModel;
        Closed += (_, _) => viewModel.Dispose();
        InitializeComponent();
    }

    /// <summary>A failed load can ask to close before the window is shown; the result is then set once it is.</summary>
    private void OnRequestClose(bool ship)
    {
        if (!IsLoaded)
        {
            Loaded += (_, _) => DialogResult = ship;
            return;
        }

        DialogResult = ship;
    }
}
