/*
 * Lists the egg stock held in one building, one row per product and lot, and can let the user pick
 * a row and return it. The constructor resolves its services, subscribes to document change
 * events, applies the default filters and starts an unawaited initialization. Initialization loads
 * lot types and document types, then the production systems, then the rows. Each filter change and
 * each document change event calls RefreshItemsAsync, which rebuilds the rows from the services; a
 * shared version counter lets only the latest refresh write to Items. The result goes out through
 * RequestClose: true with the chosen row on confirm, false with null on cancel or when
 * initialization fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.ValueObjects;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class ProductionStockMapViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Lookup lists filled by InitializeAsync; GetItems resolves each lot's type and the
        /// document types by code against them, so they must be loaded before rows are built.
        /// </summary>
        List<DocumentType> _documentTypes = [];
        List<LotType> _lotTypes = [];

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
        /// Subscription to document change events, released by Dispose.
        /// </summary>
        private readonly IDisposable _documentChangedRegistration;
        /// <summary>
        /// Incremented by every refresh; a refresh whose number is no longer current when its data
        /// arrives discards its result instead of replacing Items.
        /// </summary>
        private int _itemsVersion;

        [ObservableProperty]
        public partial ObservableCollection<EggProductionSystem> EggProductionSystems { get; set; } = [];

        [ObservableProperty]
        public partial EggProductionSystem? SelectedEggProductionSystem { get; set; }

        /// <summary>
        /// Each filter change starts a new refresh and does not await it; its error is shown. The
        /// list is rebuilt from the service with the current filter values.
        /// </summary>
        partial void OnSelectedEggProductionSystemChanged(EggProductionSystem? value) => _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);


        [ObservableProperty]
        public partial EggOrigin? SelectedEggProducer { get; set; }

        /// <summary>
        /// Choosing or clearing a producer rebuilds the rows with the new filter.
        /// </summary>
        partial void OnSelectedEggProducerChanged(EggOrigin? oldValue, EggOrigin? newValue) => _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);


        [ObservableProperty]
        public partial DateTime? SelectedLayDate { get; set; }

        partial void OnSelectedLayDateChanged(DateTime? oldValue, DateTime? newValue) => _ = RefreshItemsAsync().ShowExceptions(_messageDialogService);


        /// <summary>
        /// Drives the Confirm command's enabled state as well as the selected row.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        public partial ProductionStockMapItem? SelectedItem { get; set; }

        [ObservableProperty]
        public partial bool IsSelection { get; set; }

        [ObservableProperty]
        public partial Guid BuildingId { get; set; }

        [ObservableProperty]
        public partial bool IsBusy { get; set; }

        /// <summary>
        /// Rows shown in the view; replaced only on the UI thread by RefreshItemsAsync.
        /// </summary>
        public ObservableCollection<ProductionStockMapItem> Items { get; } = [];

        /// <summary>
        /// Raised with true and the chosen row by Confirm, and with false and null by Cancel or by
        /// a failed initialization.
        /// </summary>
        public event Action<bool, ProductionStockMapItem?>? RequestClose;

        /// <summary>
        /// If non-null defaults are passed, setting them below raises their change handlers, so
        /// refreshes start before InitializeAsync is called.
        /// </summary>
        public ProductionStockMapViewModel(bool isSelection, Guid buildingId, EggProductionSystem? defaultEggProductionSystem = null, EggOrigin? defaultEggProducer = null)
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

            // Any change to a Document entity rebuilds the rows, since the supplier or origin
            // location shown for each lot comes from documents.
            _documentChangedRegistration = _entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(_ => RefreshItemsAsync());
              
            IsSelection = isSelection;
            BuildingId = buildingId;
            SelectedEggProductionSystem = defaultEggProductionSystem;
            SelectedEggProducer = defaultEggProducer;

            // Not awaited; InitializeAsync catches its own errors, reports them and asks the view
            // to close.
            _ = InitializeAsync();
        }


        private async Task InitializeAsync()
        {
            IsBusy = true;

            try
            {
                // Both lookups are loaded before RefreshDataAsync and the first refresh, because
                // row building reads _lotTypes and _documentTypes.
                _lotTypes = await _lotTypeService.GetAllAsync();

                _documentTypes = await _documentTypeService.GetAllAsync();

                await RefreshDataAsync();
                await RefreshItemsAsync();
            }
            catch (Exception ex)
            {
                _messageDialogService.ShowError($"Erro ao inicializar: {ex.Message}", "Erro interno");
                // After a failed start the view is asked to close with no result.
                RequestClose?.Invoke(false, null);
            }
            finally
            {
                // IsBusy covers initialization only, not later refreshes.
                IsBusy = false;
            }

        }

        /// <summary>
        /// Loads the lookup data for the filters; at present only the egg production systems.
        /// </summary>
        private async Task RefreshDataAsync() => await RefreshEggProductionSystems();
        /// <summary>
        /// Reloads the production systems while keeping the current selection by Id. If the system
        /// with a given Id was selected and is still returned, the new instance with that Id is
        /// selected. Otherwise, or if nothing was selected, the first loaded system is chosen, or
        /// null when the list is empty.
        /// </summary>
        private async Task RefreshEggProductionSystems()
        {
            var eggProductionSystems = await _eggProductionSystemService.GetAllAsync();

            // Captured before the collection is cleared and refilled with new instances, so the
            // match below is by Id rather than by reference.
            var selectedEggProductionSystemId = SelectedEggProductionSystem?.Id;

            EggProductionSystems.Clear();

            foreach (var eggProductionSystem in eggProductionSystems)
                EggProductionSystems.Add(eggProductionSystem);

            // Assigning a different instance raises the change handler and can start another
            // refresh.
            SelectedEggProductionSystem = selectedEggProductionSystemId is not null ? EggProductionSystems.FirstOrDefault(eps => eps.Id == selectedEggProductionSystemId.Value) : null;
            SelectedEggProductionSystem ??= EggProductionSystems.FirstOrDefault();
        }
        
        /// <summary>
        /// Builds the rows in several steps: it fetches stock, applies the filter properties and
        /// sums quantities per product and lot. It then takes the supplier or origin location from
        /// documents and sorts the result.
        /// </summary>
        private async Task<List<ProductionStockMapItem>> GetItems()
        {
            var uoms = await _uomService.GetAllAsync();

            // Fetches only raw and graded egg products without defects in the current building,
            // with product and lot loaded for the filters below.
            var stocks = await _inventoryService.GetStockLevelsAsync(new InventoryFilter
            {
                ProductTypeIds = [ProductType.RawEggId, ProductType.GradedEggId],
                BuildingId = BuildingId,
                HasDefect = false
            }, loadProducts: true, loadLots: true);

            // Each Where narrows the same deferred query; a null filter property places no
            // restriction on its field.
            var filteredStocks = stocks.Where(sl => sl.Lot is not null);
            
            if (SelectedEggProductionSystem is not null)            
                filteredStocks = filteredStocks.Where(sl => sl.Lot.EggProductionSystemId == SelectedEggProductionSystem?.Id);
            

            if (SelectedEggProducer is not null)
                filteredStocks = filteredStocks.Where(sl => sl.Lot.EggProducerCode == SelectedEggProducer.Code);
            

            if (SelectedLayDate is not null)
                filteredStocks = filteredStocks.Where(sl => sl.Lot is not null ? sl.Lot.LayDate == SelectedLayDate : false);
            
            // First throws if a product's UOMId matches none of the loaded units.
            foreach (var filteredStockLevel in filteredStocks)            
                filteredStockLevel.Product.UOM = uoms.First(u => u.Id == filteredStockLevel.Product.UOMId);
            

            // Drops stock without a lay date and sums each product and lot into one entry. For
            // example, two stock levels of the same product and lot holding 10 and 5 give one
            // entry of 15. Lots are ordered by Id within each product.
            var stockLevelsByProductAndLot = filteredStocks.Where(sl => sl.Lot is not null && sl.Lot.LayDate is not null)
                .GroupBy(sl => sl.Product.Id)
                .Select(productGroup => new
                {
                    Product = productGroup.First().Product,
                    Lots = productGroup
                        .GroupBy(sl => sl.Lot.Id)
                        .OrderBy(g => g.Key).Select(lotGroup => new
                        {
                            Lot = lotGroup.First().Lot,
                            TotalQuantity = lotGroup.Sum(sl => sl.Quantity)
                        }).ToList()
                }).ToList();

            List<Supplier> externalSuppliers = await _supplierService.GetAllAsync(filter: new SupplierFilter { HasEggProducerSites = true }, includes: ["EggProducerSites"]);
            // Collects the egg producer site codes of suppliers that have such sites; a lot whose
            // producer code is in this set is treated as external, any other as internal.
            HashSet<string>? externalEggProducerCodes = externalSuppliers.SelectMany(s => s.EggProducerSites ?? []).Select(eps => eps.Code).ToHashSet();

            List<ProductionStockMapItem> items = [];

            foreach (var productStock in stockLevelsByProductAndLot)
            {
                foreach (var lotQuantity in productStock.Lots)
                {
                    var lot = lotQuantity.Lot;

                    // Throws if the lot's type is not among the loaded lot types.
                    var lotType = _lotTypes.First(lt => lt.Id == lot.LotTypeId);

                    var eggSourceTypeCode = EggProducerTypeCode.Internal;
                    Supplier? supplier = null;
                    Location? location = null;

                    if (externalEggProducerCodes.Contains(lot.EggProducerCode))
                    {
                        eggSourceTypeCode = EggProducerTypeCode.External;

                        // For an external lot, the supplier comes from the first document of this
                        // type code whose line allocations reference this product and lot; when
                        // none match, the supplier stays null.
                        var documentType = _documentTypes.First(dt => dt.Code == "RM");

                        var documentFilter = new DocumentFilter { DocumentTypeId = documentType.Id.Value };
                        var includes = new[] { "Supplier", "DocumentLines", "DocumentLines.DocumentLineAllocations" };

                        var documents = (await _documentService.GetAllAsync(filter: documentFilter, includes: includes)).Where(d => (d.DocumentLines ?? []).SelectMany(dl => dl.DocumentLineAllocations ?? []).Any(dla => dla.ProductId == lot.ProductId && dla.LotId == lot.Id)).ToList();

                        if (documents.Count > 0)
                        {
                            var document = documents.First();
                            supplier = document.Supplier;
                        }
                    }
                    else
                    {
                        eggSourceTypeCode = EggProducerTypeCode.Internal;

                        // For an internal lot, the origin location is taken the same way from
                        // documents of this other type code.
                        var documentType = _documentTypes.First(dt => dt.Code == "GR");

                        var documentFilter = new DocumentFilter { DocumentTypeId = documentType.Id.Value };
                        var includes = new[] { "OriginLocation", "DocumentLines", "DocumentLines.DocumentLineAllocations" };

                        var documents = (await _documentService.GetAllAsync(filter: documentFilter, includes: includes)).Where(d => (d.DocumentLines ?? []).SelectMany(dl => dl.DocumentLineAllocations ?? []).Any(dla => dla.ProductId == lot.ProductId && dla.LotId == lot.Id)).ToList();

                        if (documents.Count > 0)
                        {
                            var document = documents.First();
                            location = document.OriginLocation;
                        }
                    }

                    var item = new ProductionStockMapItem
                    {
                        EggProducerTypeCode = eggSourceTypeCode,
                        Supplier = supplier,
                        Location = location,
                        Product = productStock.Product,
                        Lot = lot,
                        Quantity = lotQuantity.TotalQuantity,
                        LayDate = lot.LayDate,
                        UOM = productStock.Product.UOM
                    };

                    items.Add(item);

                    supplier = null;
                    location = null;
                }
            }

            // The final order is product name, then producer code, then lay date, whatever the lot
            // Id order used while grouping.
            items = items
                .OrderBy(i => i.Product.Name)
                .ThenBy(i => i.Lot.EggProducerCode)
                .ThenBy(i => i.Lot.LayDate)
                .ToList();

            return items;
        }

        /// <summary>
        /// Refreshes can overlap because their callers do not await one another. For example,
        /// refresh A takes version 1 and refresh B takes version 2. When A's data arrives it sees
        /// version 2 and returns without touching Items.
        /// </summary>
        private async Task RefreshItemsAsync()
        {
            var version = Interlocked.Increment(ref _itemsVersion);
            var items = await GetItems();
            if (version != _itemsVersion) return;

            // Items is bound to the view, so it is cleared and refilled on the UI thread.
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                Items.Clear();

                foreach (var item in items)
                    Items.Add(item);
            });
        }

        [RelayCommand]
        private void EggProducerClear() => SelectedEggProducer = null;

        [RelayCommand]
        private void EggProducerSearch()
        {
            // The search is limited to the currently selected production system, if there is one.
            var terminalDialog = new EggProducerSearchDialog(SelectedEggProductionSystem?.Id, null, null);
            bool? dialogResult = terminalDialog.ShowDialog();

            // A cancelled dialog or an empty result leaves the current filter unchanged; otherwise
            // the new producer triggers a refresh.
            if (dialogResult == false || terminalDialog.Result is null) return;

            SelectedEggProducer = terminalDialog.Result;
        }

        [RelayCommand]
        public void Cancel() => RequestClose?.Invoke(false, null);

        /// <summary>
        /// The enabled state is re-evaluated whenever SelectedItem changes, through
        /// NotifyCanExecuteChangedFor on that property.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanConfirm))]
        public void Confirm()
        {
            // Repeats the CanConfirm check for direct calls that bypass the command.
            if (SelectedItem is null) return;

            RequestClose?.Invoke(true, SelectedItem);
        }

        private bool CanConfirm() => SelectedItem is not null;

        /// <summary>
        /// Stops further document-triggered refreshes; refreshes already running take no
        /// cancellation and run to completion.
        /// </summary>
        public void Dispose() => _documentChangedRegistration.Dispose();
    }
}
