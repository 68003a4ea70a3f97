using Shared.Client.Wpf.ViewModels;
using Shared.Common.Entities;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Lists the confirmed supplier delivery notes (RF) and returns the chosen one.</summary>
public partial class DocumentRFSearchDialog : TerminalDialog
{
    /// <summary>The chosen delivery note; null when the dialog was cancelled or closed.</summary>
    public Document? Result { get; private set; }

    public DocumentRFSearchDialog()
    {
        var viewModel = new DocumentRFSearchViewModel();
        viewModel.RequestClose += OnRequestClose;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnRequestClose(bool confirmed, Document document)
    {
        if (confirmed)
        {
            Result = document;
            DialogResult = true;
        }
        else
        {
            Close();
        }
    }
}
