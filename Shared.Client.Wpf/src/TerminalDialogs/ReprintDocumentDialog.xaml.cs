using Shared.Client.Interfaces;
using Shared.Client.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Lists the earlier documents of a type sent to a destination and prints the chosen one again.</summary>
public partial class ReprintDocumentDialog : TerminalDialog, IReprintDocumentDialog
{
    public ReprintDocumentDialog(ReprintDocumentViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        _ = viewModel.EnsureInitializedAsync();
    }
}
