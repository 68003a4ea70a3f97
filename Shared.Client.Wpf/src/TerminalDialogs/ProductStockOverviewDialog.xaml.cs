using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Shows the raw-egg stock per product and location; in selection mode it returns the confirmed row.
/// </summary>
public partial class ProductStockOverviewDialog : TerminalDialog
{
    /// <summary>The confirmed row; null when the dialog was closed without confirming.</summary>
    public AggregatedStockLevel? Result { get; private set; }

    public ProductStockOverviewDialog(ProductStockOverviewViewModel viewModel)
    {
        viewModel.RequestClose += OnRequestClose;
        DataContext = viewModel;
        Closed += (_, _) => viewModel.Dispose();
        InitializeComponent();
    }

    private void OnRequestClose(bool confirmed, AggregatedStockLevel? item)
    {
        if (confirmed)
        {
            Result = item;
            DialogResult = true;
        }
        else
        {
            Close();
        }
    }
}
