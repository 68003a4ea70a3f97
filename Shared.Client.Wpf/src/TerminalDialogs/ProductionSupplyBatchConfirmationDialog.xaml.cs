using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Edits and confirms the byproducts of one supply batch; ShowDialog returns true only when something was saved.</summary>
public partial class ProductionSupplyBatchConfirmationDialog : TerminalDialog
{
    public ProductionSupplyBatchConfirmationDialog(ProductionSupplyBatchConfirmationViewModel viewModel)
    {
        viewModel.RequestClose += saved => DialogResult = saved;
        DataContext = viewModel;
        InitializeComponent();
    }
}
