/*
 * Shows the supply batches of the unfinished production run on this terminal's egg grader, grouped
 * by production batch, and lets the user edit a batch's byproducts in a dialog or confirm them.
 * InitializeAsync calls LoadDataAsync, which loads the egg production systems, then resolves the
 * session's terminal, grader, series and building, and finally builds Items through
 * RefreshItemsAsync. RefreshItemsAsync runs again when a ProductionRun or Document change event
 * arrives, when ProductionDate changes after initialization, and after the edit dialog is
 * accepted. For each egg production system in the run, it looks up the dirty and cracked defect
 * products and copies their units of measure onto the matching items. SelectedItem decides whether
 * the two commands are enabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.ViewModels;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using Shared.Client.Managers;

namespace Shared.Client.Wpf.ViewModels;

public partial class ProductionByproductsViewModel : ViewModelBase
{
    /// <summary>
    /// Filled in LoadDataAsync with the full list returned by the egg production system service.
    /// </summary>
    private List<EggProductionSystem> _eggProductionSystems = [];
    private readonly IDocumentService _documentService;
    private readonly IEggGraderService _eggGraderService;
    private readonly IEggProductionSystemService _eggProductionSystemService;
    private readonly ILogger<ProductionByproductsViewModel> _logger;
    private readonly ILocationService _locationService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly IProductService _productService;
    private readonly IProductionBatchService _productionBatchService;
    private readonly IProductionRunService _productionRunService;
    private readonly ISeriesService _seriesService;
    private readonly ISupplierService _supplierService;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly SessionManager _sessionManager;
    private readonly IEntityEventStore _entityEventStore;

    /// <summary>
    /// Set by RefreshTerminal from the session's terminal id, loaded with the navigation properties
    /// listed there.
    /// </summary>
    private Terminal? _terminal;
    private Location? _terminalBuilding;
    private Series? _terminalSeries;
    /// <summary>
    /// RefreshItemsAsync returns at once while this is null, so it only works once RefreshTerminal
    /// has succeeded.
    /// </summary>
    private EggGrader? _eggGrader;
    private EggGraderModel? _eggGraderModel;

    /// <summary>
    /// Changing this after initialization starts a reload through OnProductionDateChanged.
    /// </summary>
    [ObservableProperty] public partial DateTime ProductionDate { get; set; } = DateTime.Today;
    [ObservableProperty] public partial ObservableCollection<ProductionRunSupplyBatchModel> Items { get; set; } = [];
    [ObservableProperty] public partial ICollectionView ItemsView { get; set; } = null!;

    /// <summary>
    /// Each change of selection makes both commands re-evaluate their CanExecute methods, so the
    /// buttons follow the selected row.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmProductionBatchCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditByproductsCommand))]
    public partial ProductionRunSupplyBatchModel? SelectedItem { get; set; }

    /// <summary>
    /// These counters are written by RefreshStats through the UI thread helper.
    /// </summary>
    [ObservableProperty] public partial int ReplenishedCount { get; set; }
    [ObservableProperty] public partial int UnnecessaryCount { get; set; }
    [ObservableProperty] public partial int AwaitingConfirmationCount { get; set; }

    public ProductionByproductsViewModel(
        IDocumentService documentService,
        IEggGraderService eggGraderService,
        IEggProductionSystemService eggProductionSystemService,
        ILogger<ProductionByproductsViewModel> logger,
        ILocationService locationService,
        IMessageDialogService messageDialogService,
        IProductService productService,
        IProductionBatchService productionBatchService,
        IProductionRunService productionRunService,
        ISeriesService seriesService,
        ISupplierService supplierService,
        ITerminalService terminalService,
        IToastManager toastManager,
        IEntityEventStore entityEventStore,
        SessionManager sessionManager)
    {
        _documentService = documentService;
        _eggGraderService = eggGraderService;
        _eggProductionSystemService = eggProductionSystemService;
        _logger = logger;
        _locationService = locationService;
        _messageDialogService = messageDialogService;
        _productService = productService;
        _productionBatchService = productionBatchService;
        _productionRunService = productionRunService;
        _seriesService = seriesService;
        _supplierService = supplierService;
        _terminalService = terminalService;
        _toastManager = toastManager;
        _entityEventStore = entityEventStore;
        _sessionManager = sessionManager;

        // Any change to a production run or a document reloads the list. The refresh is not
        // awaited, so an error in it is logged.
        _entityEventStore.RegisterHandler<EntityChangedEvent<ProductionRun, Guid>>(evt =>
        {
            RefreshItemsAsync().LogExceptions(_logger, nameof(RefreshItemsAsync));
        });

        _entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt =>
        {
            RefreshItemsAsync().LogExceptions(_logger, nameof(RefreshItemsAsync));
        });

        // Grouping by the ProductionBatch object puts the supply batches of one batch under one
        // header. The nested sort path orders the groups by the batch's StartDateTime, newest
        // first.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        ItemsView.GroupDescriptions.Clear();
        ItemsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProductionRunSupplyBatchModel.ProductionBatch)));
        ItemsView.SortDescriptions.Clear();
        ItemsView.SortDescriptions.Add(new SortDescription($"{nameof(ProductionRunSupplyBatchModel.ProductionBatch)}.{nameof(ProductionBatchModel.StartDateTime)}", ListSortDirection.Descending));

        Items.CollectionChanged += Items_CollectionChanged;
    }

    private void Items_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Any failure during loading is logged and shown in an error dialog instead of being thrown.
    /// This includes a session without a terminal, a terminal that cannot be found, or a terminal
    /// without a grader.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        try
        {
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao inicializar ProductionRunViewModel");
            _messageDialogService.Show($"Erro ao inicializar: {ex.Message}", "Erro Interno",
                MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// RefreshTerminal has to come before RefreshItemsAsync because it sets _eggGrader, which the
    /// item query needs.
    /// </summary>
    private async Task LoadDataAsync()
    {
        _eggProductionSystems = await _eggProductionSystemService.GetAllAsync();
        await RefreshTerminal();
        await RefreshData();
        await RefreshItemsAsync();
    }

    /// <summary>
    /// Throws if the session has no terminal id, if the terminal is not found, or if the terminal
    /// has no egg grader. The includes load the grader and its packing centre location together
    /// with the terminal.
    /// </summary>
    protected async Task RefreshTerminal()
    {
        if (_sessionManager.TerminalId == null)
        {
            throw new InvalidOperationException("Sessão sem terminal");
        }

        string[] includes = ["Series", "Location", "ComponentLocation", "FinishedProductLocation", "EggGrader", "EggGrader.PackingCenterLocation"];

        _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value, includes)
            ?? throw new Exception("Terminal não encontrado");
        _eggGrader = _terminal.EggGrader
        ?? throw new Exception("Terminal sem classificadora definida");
        _eggGraderModel = new EggGraderModel(_eggGrader);

        _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId.Value);

        _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId.Value);
        // Only one level is climbed. A terminal in a room whose parent is a building gets the
        // building; the grandparent of the location is never used.
        if (_terminalBuilding.ParentId.HasValue)
        {
            _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
        }
    }

    protected static async Task RefreshData()
    {
        await Task.WhenAll([
        ]);
    }

    /// <summary>
    /// Items are replaced in a single pass on the UI thread. The service queries run before that
    /// pass, so the list is never left half rebuilt while the queries are awaited.
    /// </summary>
    protected async Task RefreshItemsAsync()
    {
        if (_eggGrader == null)
        {
            return;
        }

        // Only the unfinished run of this terminal's grader is shown. When there is none the
        // previous Items, selection and counts are cleared.
        var unfinishedProductionRun = await _productionRunService.FindUnfinishedByEggGraderIdAsync(_eggGrader.Id!.Value, ProductionRunUtil.Includes);
        if (unfinishedProductionRun == null)
        {
            _uiThreadHelper.RunOnUIThread(() =>
            {
                Items.Clear();
                SelectedItem = null;
                RefreshStats();
            });
            return;
        }

        var productionRunModel = new ProductionRunModel(unfinishedProductionRun);

        // This query is lazy. It is run once to collect the production systems and again in the UI
        // loop below. Batches whose supply-batch list is null or empty add nothing.
        var productionRunSupplyBatches = productionRunModel.ActiveProductionBatches
            .Where(pb => pb.ProductionRunSupplyBatches != null && pb.ProductionRunSupplyBatches.Any())
            .SelectMany(pb => pb.ProductionRunSupplyBatches!);

        // The batch's system is preferred, with the supply's system as a fallback, and items with
        // neither are dropped. Removing duplicates by Id means one service call per system: five
        // items spread over two systems cause two calls.
        var distinctEggProductionSystems = productionRunSupplyBatches
            .Select(x => x.ProductionBatch?.EggProductionSystem ?? x.ProductionRunSupply?.EggProductionSystem)
            .Where(x => x != null)
            .DistinctBy(x => x!.Id)
            .ToList();

        var defectProductsByEggProductionSystem = new Dictionary<Guid, List<Product>>();
        foreach (var eggProductionSystem in distinctEggProductionSystems)
        {
            // Buscar produtos com defeito do sistema de produção de ovos
            var defectProducts = await _productService.GetRawEggProductsWithDefectAsync(eggProductionSystem!.Id!.Value, ProductUtil.MinimalIncludes);

            // If there are several matches, the first product with each code is kept, dirty before
            // cracked. A missing one is left out, so a list holds zero, one or two products.
            var defectProductDirty = defectProducts.FirstOrDefault(p => p.EggDefect != null && p.EggDefect.Code == "dirty");
            var defectProductCracked = defectProducts.FirstOrDefault(p => p.EggDefect != null && p.EggDefect.Code == "cracked");
            var defectProductsOrdered = new List<Product>();
            if (defectProductDirty != null)
            {
                defectProductsOrdered.Add(defectProductDirty);
            }
            if (defectProductCracked != null)
            {
                defectProductsOrdered.Add(defectProductCracked);
            }
            defectProductsByEggProductionSystem[eggProductionSystem.Id!.Value] = defectProductsOrdered;
        }

        _uiThreadHelper.RunOnUIThread(() =>
        {
            // The selected Id is saved before Clear, which drops the selection. It is matched
            // again by Id because the new items are new instances.
            var selectedItemId = SelectedItem?.Id;

            Items.Clear();
            foreach (var item in productionRunSupplyBatches)
            {
                // Atribui as unidades de defeito usando as unidades de medida pré-carregadas
                var eggProductionSystem = item.ProductionBatch?.EggProductionSystem ?? item.ProductionRunSupply?.EggProductionSystem;
                // Items with no system, or with a system that has no entry, keep the DirtyUOM and
                // CrackedUOM they already had. So does an item whose defect product has no UOM.
                if (eggProductionSystem?.Id != null && defectProductsByEggProductionSystem.TryGetValue(eggProductionSystem.Id.Value, out var defectProducts))
                {
                    var defectProductDirty = defectProducts.FirstOrDefault(p => p.EggDefect != null && p.EggDefect.Code == "dirty");
                    var defectProductCracked = defectProducts.FirstOrDefault(p => p.EggDefect != null && p.EggDefect.Code == "cracked");

                    if (defectProductDirty?.UOM != null)
                    {
                        item.DirtyUOM = defectProductDirty.UOM;
                    }

                    if (defectProductCracked?.UOM != null)
                    {
                        item.CrackedUOM = defectProductCracked.UOM;
                    }
                }

                Items.Add(item);
            }

            // If the previously selected supply batch is no longer in the run, the selection ends
            // up null.
            SelectedItem = selectedItemId == null
                ? null
                : Items.FirstOrDefault(x => x.Id == selectedItemId);

            // Refresh makes the view apply its grouping and sort again after the bulk replace.
            ItemsView.Refresh();
            RefreshStats();
        });
    }

    /// <summary>
    /// Counts the distinct production batches in Items that are waiting for byproduct confirmation.
    /// For example, five items spread over two batches, one of which is waiting, give
    /// AwaitingConfirmationCount = 1.
    /// </summary>
    protected void RefreshStats()
    {
        int replenishedCount = 0;
        int unnecessaryCount = 0;
        int awaitingConfirmationCount = 0;

        // Distinct compares the batch objects with their default equality, so several items that
        // share one batch count once.
        var allBatches = Items.Select(r => r.ProductionBatch).Distinct();
        foreach (var batch in allBatches)
        {
            // Itens de producao aguardando ser confirmado
            if (batch.IsAwaitingByproductConfirmation)
            {
                awaitingConfirmationCount++;
            }
        }

        _uiThreadHelper.RunOnUIThread(() =>
        {
            ReplenishedCount = replenishedCount;
            UnnecessaryCount = unnecessaryCount;
            AwaitingConfirmationCount = awaitingConfirmationCount;
        });
    }

    /// <summary>
    /// Opens a modal confirmation dialog for the selected supply batch. The list is reloaded only
    /// when the dialog returns true; any error in that reload is shown through the message dialog
    /// service.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditByproducts))]
    protected async Task EditByproducts()
    {
        if (SelectedItem == null)
        {
            return;
        }

        var dialog = new Wpf.TerminalDialogs.ProductionSupplyBatchConfirmationDialog(
            new ProductionSupplyBatchConfirmationViewModel(SelectedItem));

        var result = dialog.ShowDialog();
        if (result == true)
        {
            // Refresh do ViewModel pai
            await RefreshItemsAsync().ShowExceptions(_messageDialogService);
        }
    }

    /// <summary>
    /// Enabled only when the selection has a production batch whose byproducts are not yet
    /// confirmed.
    /// </summary>
    private bool CanEditByproducts()
    {
        if (SelectedItem?.ProductionBatch == null)
        {
            return false;
        }

        if (SelectedItem.ProductionBatch!.ByproductsConfirmed)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The CanExecute conditions are checked again here, and the command returns quietly if they no
    /// longer hold.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmProductionBatch))]
    private async Task ConfirmProductionBatch()
    {
        if (SelectedItem?.ProductionBatch == null)
        {
            return;
        }

        if (SelectedItem.ProductionBatch.ByproductsConfirmed)
        {
            return;
        }

        if (!SelectedItem.ProductionBatch.IsAwaitingConfirmation)
        {
            return;
        }

        // If any supply batch of the production batch is still unconfirmed, an error is shown and
        // the service is never called.
        if (SelectedItem.ProductionBatch.ProductionRunSupplyBatches.Any(prsb => !prsb.IsConfirmed))
        {
            _messageDialogService.ShowError("Não é possível confirmar os subprodutos enquanto houver lotes de fornecimento não confirmados.", "");
            return;
        }

        try
        {
            // Both the run Id and the batch Id come from the selected item's batch. A failure is
            // logged and shown, and the selection and list stay as they were.
            await _productionRunService.ConfirmBatchByproductsAsync(
                SelectedItem.ProductionBatch.ProductionRunId!.Value,
                SelectedItem.ProductionBatch.Id!.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao confirmar subprodutos");
            _messageDialogService.Show($"Erro: {ex.Message}", "Erro Interno",
                MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// All four conditions must hold: there is a batch, its byproducts are not confirmed, it is
    /// awaiting confirmation, and all its supply batches are confirmed.
    /// </summary>
    private bool CanConfirmProductionBatch()
    {
        if (SelectedItem?.ProductionBatch == null)
        {
            return false;
        }

        if (SelectedItem.ProductionBatch.ByproductsConfirmed)
        {
            return false;
        }

        if (!SelectedItem.ProductionBatch.IsAwaitingConfirmation)
        {
            return false;
        }

        if (!SelectedItem.ProductionBatch.AreAllSupplyBatchesConfirmed)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Changes made before initialization are ignored, because InitializeAsync does the first load.
    /// After that, the reload is started without being awaited and its errors are logged.
    /// </summary>
    partial void OnProductionDateChanged(DateTime oldValue, DateTime newValue)
    {
        if (!IsInitialized)
        {
            return;
        }

        RefreshItemsAsync().LogExceptions(_logger, nameof(RefreshItemsAsync));
    }
}
