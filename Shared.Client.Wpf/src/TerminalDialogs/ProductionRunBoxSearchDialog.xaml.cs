using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Models;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Lists the given boxes (searchable by box code, oldest label first). Confirm returns true with the chosen box as Result,
/// or with a null Result when none is chosen; Cancel returns false.
/// </summary>
[ObservableObject]
public partial class ProductionRunBoxSearchDialog : TerminalDialog
{
    private readonly List<ProductionRunBoxModel> _boxes;

    public ObservableCollection<ProductionRunBoxModel> Items { get; } = [];

    /// <summary>The chosen box; null when none was chosen or the dialog was cancelled.</summary>
    public ProductionRunBox? Result { get; private set; }

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private ProductionRunBoxModel? selectedItem;

    public ProductionRunBoxSearchDialog(List<ProductionRunBoxModel> boxes)
    {
        DataContext = this;
        _boxes = boxes.OrderBy(b => b.LabeledAt).ToList();
        InitializeComponent();
        Search();
    }

    [RelayCommand]
    private void Search()
    {
        Items.Clear();
        foreach (var box in _boxes.Where(b => b.BoxCode.Contains(SearchQuery.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            Items.Add(box);
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        Result = SelectedItem == null
            ? null
            : new ProductionRunBox { Id = SelectedItem.Id, BoxCode = SelectedItem.BoxCode, IsConfirmed = SelectedItem.IsConfirmed, LabeledAt = SelectedItem.LabeledAt };
        DialogResult = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
    }
}
