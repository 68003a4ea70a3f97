using Shared.Client.Wpf.ViewModels;
using Shared.Common.ValueObjects;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Shows the egg stock of a building per product and lot; in selection mode it returns the
/// confirmed row.
/// </summary>
public partial class ProductionStockMapDialog : TerminalDialog
{
    /// <summary>The confirmed row; null when the dialog was closed without confirming.</summary>
    public ProductionStockMapItem? Result { get; private set; }

    public ProductionStockMapDialog(ProductionStockMapViewModel viewModel)
    {
        viewModel.RequestClose += OnRequestClose;
        Closed += (_, _) => viewModel.Dispose();
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnRequestClose(bool confirmed, ProductionStockMapItem? item)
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
