/*
 * Shows raw-egg stock totalled per product and location, either as a plain overview or as a picker
 * that hands the chosen row back to its caller. The constructor resolves services, subscribes to
 * document change events and sets up grouping and sorting on a view over Items, then starts
 * InitializeAsync without awaiting it. Initialization loads lot and document types, fills the
 * production system list, then loads the rows. A change to the selected production system,
 * producer or lay date, or any document change event, reloads the rows through RefreshItemsAsync,
 * which awaits the query and swaps the collection contents on the UI thread. Dispose ends the
 * event subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.ValueObjects;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace Shared.Client.Wpf.ViewModels;

public partial class ProductStockOverviewViewModel : ObservableObject, IDisposable
{
    private readonly IDocumentService _documentService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly IEggProductionSystemService _eggProductionSystemService;
    private readonly IEntityEventStore _entityEventStore;
    private readonly IInventoryService _inventoryService;
    private readonly ILotTypeService _lotTypeService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly IProductTypeService _productTypeService;
    private readonly ISupplierService _supplierService;
    private readonly IUIThreadHelper _uiThreadHelper;
    private readonly IUOMService _uomService;
    /// <summary>
    /// Disposing this in Dispose stops document events from triggering further reloads.
    /// </summary>
    private readonly IDisposable _documentChangedRegistration;
    private List<DocumentType> _documentTypes = [];
    private List<LotType> _lotTypes = [];

    public ObservableCollection<AggregatedStockLevel> Items { get; } = [];
    /// <summary>
    /// Raised with true and the chosen row on confirm, or with false and null on cancel or failed
    /// initialization.
    /// </summary>
    public event Action<bool, AggregatedStockLevel?>? RequestClose;

    [ObservableProperty] private bool _isBusy = false;
    [ObservableProperty] private ObservableCollection<EggProductionSystem> _eggProductionSystems = [];
    [ObservableProperty] private EggProductionSystem? _selectedEggProductionSystem;
    [ObservableProperty] private EggOrigin? _selectedEggProducer;
    [ObservableProperty] private DateTime? _selectedLayDate;
    /// <summary>
    /// Each change re-evaluates whether ConfirmCommand can run, through CanConfirm.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))] private AggregatedStockLevel? _selectedItem;
    [ObservableProperty] private bool _isSelection;
    public ICollectionView ItemsView { get; }

    public ProductStockOverviewViewModel(
        bool isSelection,
        EggProductionSystem? defaultEggProductionSystem = null,
        EggOrigin? defaultEggProducer = null
    )
    {
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _eggProductionSystemService = ServiceLocator.GetRequiredService<IEggProductionSystemService>();
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _inventoryService = ServiceLocator.GetRequiredService<IInventoryService>();
        _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
        _supplierService = ServiceLocator.GetRequiredService<ISupplierService>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();

        // A change to any Document reloads all rows; the task is discarded, so errors are shown in
        // a dialog instead of propagating.
        _documentChangedRegistration = _entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt =>
        {
            _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);
        });

        IsSelection = isSelection;
        // A non-null default fires its change handler below, which starts a refresh alongside the
        // one InitializeAsync runs.
        SelectedEggProductionSystem = defaultEggProductionSystem;
        SelectedEggProducer = defaultEggProducer;

        // Rows are grouped under product name headers and sorted by product name, then location
        // name.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        ItemsView.GroupDescriptions.Clear();
        ItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Product.Name"));

        ItemsView.SortDescriptions.Clear();
        ItemsView.SortDescriptions.Add(new SortDescription("Product.Name", ListSortDirection.Ascending));
        ItemsView.SortDescriptions.Add(new SortDescription("Location.Name", ListSortDirection.Ascending));

        // Not awaited, so the constructor returns at once; failures are caught inside
        // InitializeAsync.
        InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // IsBusy covers only initialization, not later refreshes.
        IsBusy = true;

        try
        {
            _lotTypes = await _lotTypeService.GetAllAsync();
            _documentTypes = await _documentTypeService.GetAllAsync();
            await RefreshDataAsync();
            await RefreshItemsAsync();
        }
        catch (Exception ex)
        {
            // On any load failure the user sees the error and the caller is asked to close without
            // a result.
            _messageDialogService.ShowError($"Erro ao inicializar: {ex.Message}", "Erro interno");
            RequestClose?.Invoke(false, null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshDataAsync()
    {
        await RefreshEggProductionSystems();
    }

    private async Task RefreshEggProductionSystems()
    {
        var eggProductionSystems = await _eggProductionSystemService.GetAllAsync();

        // The previous selection is matched by Id against the reloaded list. For example, if the
        // previous id is no longer returned, the selection falls to the first system, or null if
        // the list is empty.
        var selectedEggProductionSystemId = SelectedEggProductionSystem?.Id;
        EggProductionSystems.Clear();
        foreach (var eggProductionSystem in eggProductionSystems)
        {
            EggProductionSystems.Add(eggProductionSystem);
        }
        SelectedEggProductionSystem = selectedEggProductionSystemId is null ? null : EggProductionSystems.FirstOrDefault(eps => eps.Id == selectedEggProductionSystemId);
        SelectedEggProductionSystem ??= EggProductionSystems.FirstOrDefault();
    }

    private async Task<List<AggregatedStockLevel>> GetItems()
    {
        var uoms = await _uomService.GetAllAsync();
        var productTypes = await _productTypeService.GetAllAsync();
        // First throws if no product type has the code "rawegg", which fails the whole load.
        var rawEggProductType = productTypes.First(pt => pt.Code == "rawegg");

        var filteredStockLevels = await _inventoryService.GetStockLevelsAsync(new InventoryFilter
        {
            ProductTypeIds = [rawEggProductType.Id!.Value]
        }, true, true);
        // A null criterion applies no filter. A stock level without a lot fails every non-null
        // criterion, because its null value never equals the selection. The lay date must match
        // exactly, including the time part.
        filteredStockLevels = filteredStockLevels.Where(sl => (SelectedEggProductionSystem == null || sl.Lot?.EggProductionSystemId == SelectedEggProductionSystem.Id)
            && (SelectedEggProducer == null || sl.Lot?.EggProducerCode == SelectedEggProducer.Code)
            && (SelectedLayDate == null || sl.Lot?.LayDate == SelectedLayDate)).ToList();

        foreach (var filteredStockLevel in filteredStockLevels)
        {
            // Attaches the full UOM to each product; First throws if a product's UOMId has no
            // match.
            filteredStockLevel.Product.UOM = uoms.First(u => u.Id == filteredStockLevel.Product.UOMId);
        }

        // Two stock levels for the same product and location, with quantities 10 and 5 and
        // available 8 and 5, become one row with Quantity 15 and Available 13. Product, location
        // and UOM are taken from the group's first entry.
        return filteredStockLevels
            .GroupBy(sl => new { ProductId = sl.Product.Id, LocationId = sl.Location.Id })
            .Select(g => new AggregatedStockLevel
            {
                Product = g.First().Product,
                Location = g.First().Location,
                UOM = g.First().Product.UOM,
                Quantity = g.Sum(x => x.Quantity),
                Available = g.Sum(x => x.Available)
            })
            .ToList();
    }

    private async Task RefreshItemsAsync()
    {
        var items = await GetItems();
        // Items backs the WPF view, so its contents are changed only on the UI thread.
        _uiThreadHelper.RunOnUIThread(() =>
        {
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            // Re-applies the grouping and sorting to the new contents.
            ItemsView.Refresh();
        });
    }

    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke(false, null);
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public void Confirm()
    {
        // Guards direct calls made while CanConfirm would return false.
        if (SelectedItem is null)
            return;

        RequestClose?.Invoke(true, SelectedItem);
    }

    private bool CanConfirm() => SelectedItem is not null;

    /// <summary>
    /// Each filter change reloads the rows from the inventory service rather than filtering the
    /// current list.
    /// </summary>
    partial void OnSelectedEggProductionSystemChanged(EggProductionSystem? value)
    {
        _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);
    }

    partial void OnSelectedEggProducerChanged(EggOrigin? oldValue, EggOrigin? newValue)
    {
        _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);
    }

    partial void OnSelectedLayDateChanged(DateTime? oldValue, DateTime? newValue)
    {
        _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);
    }

    public void Dispose() => _documentChangedRegistration.Dispose();
}

/// <summary>
/// One row per product and location pair, with Quantity and Available summed over the stock levels
/// in that pair.
/// </summary>
public class AggregatedStockLevel
{
    public required Product Product { get; set; }
    public required Location Location { get; set; }
    public required UOM UOM { get; set; }
    public required decimal Quantity { get; set; }
    public required decimal Available { get; set; }
}
