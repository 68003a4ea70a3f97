using System.Windows.Controls;
using Shared.Client.Dialogs;
using Shared.Client.ViewModels;
using Shared.Common.Entities;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Lists the earlier documents of a type received into a warehouse and the pallets of the chosen one, and prints
/// the labels of the chosen pallets (all when none is chosen) again.
/// </summary>
public partial class ReprintLabelsDialog : TerminalDialog, IReprintLabelsDialog
{
    private readonly ReprintLabelsViewModel _viewModel;

    public ReprintLabelsDialog(ReprintLabelsViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        _ = viewModel.EnsureInitializedAsync();
    }

    private void Pallets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.ChosenPallets.RemoveAll(p => e.RemovedItems.Contains(p));
        _viewModel.ChosenPallets.AddRange(e.AddedItems.OfType<HandlingUnit>());
    }
}
