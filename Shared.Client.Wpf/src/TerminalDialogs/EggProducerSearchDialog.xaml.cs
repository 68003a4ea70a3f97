/*
 * Builds a searchable list of producer sites. They are loaded once from the suppliers that have
 * producer sites and from the egg-producing locations, then filtered in memory by the search text.
 * The load starts in the constructor without being awaited, fills _sites, and then calls Search.
 * Search and ClearSearch only rebuild Items from _sites. Confirm turns the selected site into an
 * EggOrigin that carries only its code.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.ValueObjects;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Lists the egg producers, that is the producer sites of outside suppliers and of the
/// egg-producing locations, and returns the chosen one as the EggOrigin lots record. A given
/// production system keeps only its sites; a given supplier or location keeps only the sites
/// of that supplier or location.
/// </summary>
[ObservableObject]
public partial class EggProducerSearchDialog : TerminalDialog
{
    private readonly ILocationService _locationService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly ISupplierService _supplierService;
    private readonly Guid? _eggProductionSystemId;
    private readonly Guid? _supplierId;
    private readonly Guid? _locationId;
    /// <summary>
    /// The full filtered and sorted list. Items shows only the part that matches the search, so
    /// changing the search never needs another server call.
    /// </summary>
    private List<EggProducerSite> _sites = [];

    public ObservableCollection<EggProducerSite> Items { get; } = [];

    /// <summary>The chosen producer; null when the dialog was cancelled or closed.</summary>
    public EggOrigin? Result { get; private set; }

    [ObservableProperty]
    private string searchQuery = string.Empty;

    /// <summary>
    /// Each selection change re-evaluates CanConfirm, so Confirm stays disabled while nothing is
    /// selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private EggProducerSite? selectedItem;

    [ObservableProperty]
    private bool isBusy;

    public EggProducerSearchDialog(Guid? eggProductionSystemId, Guid? supplierId, Guid? locationId)
    {
        DataContext = this;

        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _supplierService = ServiceLocator.GetRequiredService<ISupplierService>();
        _eggProductionSystemId = eggProductionSystemId;
        _supplierId = supplierId;
        _locationId = locationId;

        InitializeComponent();

        // Not awaited. LoadAsync catches and shows its own errors.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The include paths bring in each site together with its production system. Both lists
            // are fetched in full before any supplier or location limit is applied.
            var suppliers = await _supplierService.GetAllAsync(
                new SupplierFilter { HasEggProducerSites = true },
                ["EggProducerSites", "EggProducerSites.EggProductionSystem"]);
            var locations = await _locationService.GetAllAsync(
                null,
                new LocationFilter { ProducesEggs = true },
                ["EggProducerSite", "EggProducerSite.EggProductionSystem"]);

            // When either id is given, a supplier passes only if its id equals _supplierId, and a
            // location only if its id equals _locationId. When both are given, both sides
            // contribute.
            var noLimit = _supplierId == null && _locationId == null;
            // OfType drops locations without a site. Suppliers come first in the Concat, so for a
            // code shared by a supplier site and a location site, DistinctBy keeps the supplier's
            // site.
            _sites = suppliers
                .Where(s => noLimit || s.Id == _supplierId)
                .SelectMany(s => s.EggProducerSites)
                .Concat(locations.Where(l => noLimit || l.Id == _locationId).Select(l => l.EggProducerSite).OfType<EggProducerSite>())
                .Where(site => _eggProductionSystemId == null || site.EggProductionSystemId == _eggProductionSystemId)
                .DistinctBy(site => site.Code)
                .OrderBy(site => site.Code)
                .ToList();

            // Applies whatever search text was typed while the load was running.
            Search();
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError($"Erro ao carregar produtores: {ex.Message}", "Erro interno");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Shows the loaded sites whose code contains the search text.</summary>
    [RelayCommand]
    private void Search()
    {
        Items.Clear();
        // An empty query matches every code, so the whole list shows.
        foreach (var site in _sites.Where(s => s.Code.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase)))
        {
            Items.Add(site);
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
        // Only the code is copied. CanConfirm guarantees a selection when the command runs.
        Result = new EggOrigin { Code = SelectedItem!.Code };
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
