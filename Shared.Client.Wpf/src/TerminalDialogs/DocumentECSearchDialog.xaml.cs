using Shared.Client.Wpf.ViewModels;
using Shared.Common.Entities;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Lists the confirmed customer orders (EC) and returns the one the user confirms.</summary>
public partial class DocumentECSearchDialog : TerminalDialog
{
    /// <summary>The chosen order; null when the dialog was cancelled or closed.</summary>
    public Document? Result { get; private set; }

    public DocumentECSearchDialog()
    {
        var viewModel = new DocumentECSearchViewModel();
        viewModel.RequestClose += OnRequestClose;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnRequestClose(bool confirmed, Document? document)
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
