using Shared.Client.Wpf.ViewModels;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Lists the stock levels that match the filter and returns the one the user confirms.
/// </summary>
public partial class StockLevelSearchDialog : TerminalDialog
{
    /// <summary>The confirmed stock level; null when the dialog was cancelled or closed.</summary>
    public StockLevel? Result { get; private set; }

    public StockLevelSearchDialog(InventoryFilter filter, bool showProductTypeFilter)
    {
        var viewModel = new StockLevelSearchViewModel(filter, showProductTypeFilter);
        viewModel.RequestClose += OnRequestClose;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnRequestClose(bool confirmed, StockLevel item)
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
