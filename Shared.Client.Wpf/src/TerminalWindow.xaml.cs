using System.Windows;
using Shared.Client.Wpf.ViewModels;

namespace Shared.Client.Wpf;

/// <summary>
/// The program's main window: the screens of the terminal's template and the current screen's view. Scanner
/// text typed into it reaches the current view through TerminalInterfaceManager; it closes on RequestClose.
/// </summary>
public partial class TerminalWindow : Window
{
    public TerminalWindow()
    {
        InitializeComponent();
        var viewModel = new TerminalViewModel();
        viewModel.RequestClose += (_, _) => Close();
        DataContext = viewModel;
    }
}
