/*
 * Loads the suppliers once through the given filter, sorts them by name, and keeps them in
 * _suppliers. Search and ClearSearch rebuild the visible Items from that list by a
 * case-insensitive name match. The load starts in the constructor without being awaited, so the
 * list is empty until it ends. Confirm is enabled only while a supplier is selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Lists the suppliers the filter lets through and returns the chosen one. The two flags its callers pass
/// (always false) change nothing here.
/// </summary>
[ObservableObject]
public partial class SupplierSearchDialog : TerminalDialog
{
    private readonly IMessageDialogService _messageDialogService;
    private readonly ISupplierService _supplierService;
    private readonly SupplierFilter? _filter;
    /// <summary>
    /// Empty until LoadAsync finishes, so a search made before then shows nothing.
    /// </summary>
    private List<Supplier> _suppliers = [];

    public ObservableCollection<Supplier> Items { get; } = [];

    /// <summary>The chosen supplier; null when the dialog was cancelled or closed.</summary>
    public Supplier? Result { get; private set; }

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private Supplier? selectedItem;

    public SupplierSearchDialog(SupplierFilter? filter = null, bool flag1 = false, bool flag2 = false)
    {
        DataContext = this;

        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _supplierService = ServiceLocator.GetRequiredService<ISupplierService>();
        _filter = filter;

        InitializeComponent();

        // Not awaited. LoadAsync catches and shows its own errors.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _suppliers = (await _supplierService.GetAllAsync(_filter)).OrderBy(s => s.Name).ToList();
            Search();
        }
        catch (Exception ex)
        {
            // After a failed load the list stays empty and the dialog stays open.
            _messageDialogService.ShowError($"Erro ao carregar fornecedores: {ex.Message}", "Erro interno");
        }
    }

    /// <summary>Shows the loaded suppliers whose name contains the search text.</summary>
    [RelayCommand]
    private void Search()
    {
        Items.Clear();
        // SearchQuery is not trimmed, so a trailing space narrows the match. An empty query shows
        // every supplier.
        foreach (var supplier in _suppliers.Where(s => s.Name.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase)))
        {
            Items.Add(supplier);
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchQuery = string.Empty;
        Search();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Result is the same Supplier instance shown in the list, not a copy.
        Result = SelectedItem;
        DialogResult = true;
    }

    private bool CanConfirm() => SelectedItem != null;

    [RelayCommand]
    private void Cancel()
    {
        // Closing without setting DialogResult makes ShowDialog return false and leaves Result
        // null.
        Close();
    }
}
