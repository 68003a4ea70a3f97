using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Shows the production requirements of the run's destination; closing is its only action.</summary>
public partial class ProductionRequirementsOverviewDialog : TerminalDialog
{
    public ProductionRequirementsOverviewDialog(ProductionRequirementsOverviewViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
