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
/// Lists the customers the filter lets through, narrowed by the search text on code or name, and returns the
/// chosen one; without isSelection it only shows them.
/// </summary>
[ObservableObject]
public partial class CustomerSearchDialog : TerminalDialog
{
    private readonly bool _isSelection;
    private List<Customer> _customers = [];

    public ObservableCollection<Customer> Items { get; } = [];

    /// <summary>The chosen customer; null when the dialog was cancelled or closed.</summary>
    public Customer? Result { get; private set; }

    [ObservableProperty]
    private string searchQuery;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private Customer? selectedItem;

    public CustomerSearchDialog(CustomerFilter filter, string? searchQuery = null, bool isSelection = true)
    {
        DataContext = this;
        _isSelection = isSelection;
        this.searchQuery = searchQuery ?? string.Empty;
        InitializeComponent();
        _ = LoadAsync(filter);
    }

    private async Task LoadAsync(CustomerFilter filter)
    {
        try
        {
            _customers = await ServiceLocator.GetRequiredService<ICustomerService>().GetAllAsync(filter);
            Search();
        }
        catch (Exception ex)
        {
            ServiceLocator.GetRequiredService<IMessageDialogService>().ShowError($"Erro ao carregar clientes: {ex.Message}", "Erro interno");
        }
    }

    [RelayCommand]
    private void Search()
    {
        Items.Clear();
        foreach (var customer in _customers.Where(c => c.Code.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase)
                                                     || c.Name.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase)))
        {
            Items.Add(customer);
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
        Result = SelectedItem;
        DialogResult = true;
    }

    private bool CanConfirm() => _isSelection && SelectedItem != null;

    [RelayCommand]
    private void Cancel()
    {
        Close();
    }
}
