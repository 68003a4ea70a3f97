using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Edits the settings of one terminal (TerminalConfigurationViewModel); it closes when the view model asks.</summary>
public partial class TerminalConfigurationDialog : TerminalDialog
{
    public TerminalConfigurationDialog(TerminalConfigurationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Loaded += async (_, _) => await viewModel.EnsureInitializedAsync();
    }
}
