using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Filters;
using Shared.Common.Services;
using Shared.Common.Entities;
using Shared.Common.Exceptions;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.GroupDescriptions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Shared.Common.Disposables;
using Shared.Common.Util;
using ThrottleDebounce;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// Abstract base ViewModel for Production Run screens providing common patterns for:
/// - Entity event handling with EntityEventStore
/// - Shared collection management (EggProductionSystems, ProductionRunStatuses, Supply/Production States)
/// - Production Run loading and model setup
/// - Replenishment and consumable calculation
/// - Thread-safe UI updates and error handling
/// </summary>
public abstract partial class ProductionRunViewModelBase : ViewModelBase
{
    protected readonly IEggGraderService _eggGraderService;
    protected readonly IEggProductionSystemService _eggProductionSystemService;
    protected readonly IEntityEventStore _entityEventStore;
    protected readonly IInventoryService _inventoryService;
    protected readonly ILogger _logger;
    protected readonly ILocationService _locationService;
    protected readonly IMessageDialogService _messageDialogService;
    protected readonly ProductionReplenishmentService _productionReplenishmentService;
    protected readonly IProductionRunService _productionRunService;
    protected readonly IProductionRunStatusService _productionRunStatusService;
    protected readonly IProductionRunSupplyStatusService _productionRunSupplyStatusService;
    protected readonly IProductionStateService _productionStateService;
    protected readonly IToastManager _toastManager;

    /// <summary>
    /// Number of active <see cref="SuppressExternalRefresh"/> scopes.
    /// </summary>
    private int _suppressRefreshCount;

    /// <summary>
    /// Set when a refresh was requested while suppression was active.
    /// </summary>
    private int _refreshPending;

    /// <summary>
    /// Per-async-flow exclusive lock: prevents concurrent exclusive actions from the same
    /// async context while allowing unrelated background flows (EntityEventStore handlers)
    /// to run in parallel.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    /// <summary>
    /// Per-async-flow re-entrancy counter for ExecuteExclusiveAsync. AsyncLocal value flows
    /// into callees running in the SAME async context (so nested exclusive calls from an
    /// invoked action are recognized and bypassed), but each new task/handler invoked from
    /// outside snapshots the parent's context and gets its own ExecutionContext-scoped copy
    /// — allowing unrelated background flows to run their own exclusive work concurrently.
    /// </summary>
    private readonly AsyncLocal<int> _exclusiveDepth = new();

    /// <summary>
    /// Container for disposable EntityEventStore subscriptions.
    /// All handler registrations are added here and disposed together.
    /// </summary>
    protected readonly CompositeDisposable _disposables = new();

    /// <summary>
    /// Reactive property containing the current Production Run with all navigation properties.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShowEggGraderSettingsCommand))]
    private ProductionRunModel _productionRunModel = new();

    /// <summary>
    /// Collection of Egg Production Systems, refreshed independently to stay synchronized with server state.
    /// </summary>
    [ObservableProperty] private ObservableCollection<EggProductionSystem> _eggProductionSystems = [];

    /// <summary>
    /// Collection of Production Replenishment for current ProductionRun.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ProductionReplenishmentLineModel> _replenishments = [];

    /// <summary>
    /// Collection of consumables (stock and capacity per EggGraderEquipment).
    /// </summary>
    [ObservableProperty] private ObservableCollection<ConsumableModel> _consumables = [];

    /// <summary>
    /// Collection of Production Run Statuses used by ProductionRun
    /// </summary>
    protected List<ProductionRunStatus> _productionRunStatuses = [];

    /// <summary>
    /// Collection of Production Run Supply Statuses for ProductionRunSupply
    /// </summary>
    protected List<ProductionRunSupplyStatus> _productionRunSupplyStatuses = [];

    /// <summary>
    /// Collection of Production States for ProductionBatches
    /// </summary>
    protected List<ProductionState> _productionStates = [];

    /// <summary>
    /// Currently selected replenishment for detail view.
    /// </summary>
    [ObservableProperty] private ProductionReplenishmentLineModel? _selectedReplenishment;

    /// <summary>
    /// Currently selected consumable for detail view.
    /// </summary>
    [ObservableProperty] private ConsumableModel? _selectedConsumable;

    /// <summary>
    /// Indicates if <see cref="ProductionRunModel"/> has ProductionRun with <c>Status.Code</c> equal to "in_progress".
    /// Updated by RefreshIsRunning method and also when <see cref="ProductionRunModel"/> is replaced.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStopped))]
    private bool _isRunning;

    /// <summary>
    /// Indicates if Production Run is stopped (inverse of IsRunning).
    /// </summary>
    public bool IsStopped => !IsRunning;

    [ObservableProperty]
    private string _mobaRunningStateText = "Estado: Sem informação";
    [ObservableProperty]
    private Brush _mobaRunningStateColor = Brushes.LightGray;

    /// <summary>
    /// Currently selected product in the active products collection view.
    /// </summary>
    [ObservableProperty] private ProductionRunProductModel? _selectedProductionRunProduct;

    /// <summary>
    /// Currently selected supply in the supplies collection view.
    /// </summary>
    [ObservableProperty] private ProductionRunSupplyModel? _selectedProductionRunSupply;

    /// <summary>
    /// HashSet of production run product IDs that have replenishments.
    /// </summary>
    [ObservableProperty] private HashSet<Guid> _productionRunProductsWithReplenishments = [];

    /// <summary>
    /// Currently selected tab index in the Production Run detail view.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;

    /// <summary>
    /// Count of required product types that have replenishments but zero stock.
    /// </summary>
    [ObservableProperty] private int _replenishmentsWithoutStockCount;

    /// <summary>
    /// Whether any required product types have zero stock.
    /// </summary>
    [ObservableProperty] private bool _hasReplenishmentsWithoutStock;

    /// <summary>
    /// Count of required product types where available stock is less than 2 bowls worth.
    /// </summary>
    [ObservableProperty] private int _replenishmentsRunningLowCount;

    /// <summary>
    /// Whether any required product types have low stock (less than 2 bowls worth).
    /// </summary>
    [ObservableProperty] private bool _hasReplenishmentsRunningLow;

    /// <summary>
    /// Whether this ViewModel is in view-only mode (operations performed by another terminal).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditable))]
    private bool _isViewMode;

    /// <summary>
    /// Inverse of <see cref="IsViewMode"/>. Used to gate UI controls that should only be
    /// interactive when the terminal owns this production run.
    /// </summary>
    public bool IsEditable => !IsViewMode;

    /// <summary>
    /// Services are stored before the views are configured and handlers registered. A store event
    /// that arrives right after registration then finds every field set.
    /// </summary>
    protected ProductionRunViewModelBase(
        IEggGraderService eggGraderService,
        IEggProductionSystemService eggProductionSystemService,
        IInventoryService inventoryService,
        ILogger logger,
        ILocationService locationService,
        IMessageDialogService messageDialogService,
        ProductionReplenishmentService productionReplenishmentService,
        IProductionRunService productionRunService,
        IProductionRunStatusService productionRunStatusService,
        IProductionRunSupplyStatusService productionRunSupplyStatusService,
        IProductionStateService productionStateService,
        IToastManager toastManager,
        IEntityEventStore entityEventStore)
    {
        _eggGraderService = eggGraderService;
        _eggProductionSystemService = eggProductionSystemService;
        _inventoryService = inventoryService;
        _logger = logger;
        _locationService = locationService;
        _messageDialogService = messageDialogService;
        _productionReplenishmentService = productionReplenishmentService;
        _productionRunService = productionRunService;
        _productionRunStatusService = productionRunStatusService;
        _productionRunSupplyStatusService = productionRunSupplyStatusService;
        _productionStateService = productionStateService;
        _toastManager = toastManager;
        _entityEventStore = entityEventStore;

        // Trailing-only debounce: a burst of document change events within 200 ms produces one
        // RefreshReplenishments call after the last event, not one per event.
        _refreshReplenishmentsDebounced = Debouncer.Debounce(
            RefreshReplenishments,
            TimeSpan.FromMilliseconds(200),
            leading: false,
            trailing: true);

        ConfigureCollectionViews();
        // Registered last, after the views are configured, so an early event always finds the
        // collections and views set up.
        RegisterEntityEventHandlers();
    }

    /// <summary>
    /// Configures collection views with default grouping and sorting.
    /// Subclasses should configure their specific collection views stored in designer interfaces.
    /// </summary>
    protected virtual void ConfigureCollectionViews()
    {
        // Configure Replenishments view with default grouping
        var replenishmentsView = CollectionViewSource.GetDefaultView(Replenishments);
        // Two levels: first by whether the parent is required, then by the parent requirement
        // itself. Lines of the same requirement therefore sit together under their required or
        // optional group.
        replenishmentsView.GroupDescriptions.Add(new PropertyGroupDescription("Parent.IsRequired"));
        replenishmentsView.GroupDescriptions.Add(new PropertyGroupDescription("Parent"));

        // Configure Consumables view with equipment zone grouping
        var consumablesView = CollectionViewSource.GetDefaultView(Consumables);
        // One group per equipment name. Equipments that share a name fall into the same group.
        consumablesView.GroupDescriptions.Add(
            new PropertyGroupDescription("EggGraderEquipment.Name"));
    }

    protected override async Task InitializeAsync()
    {
        try
        {
            // Load reference data
            await RefreshReferenceDataAsync();

            // Subclass-specific initialization
            await InitializeCoreAsync();
        }
        catch (Exception ex)
        {
            // Any failure in reference data or subclass setup is logged and shown to the user
            // instead of being rethrown.
            _logger.LogError(ex, "Erro ao inicializar {ViewModelType}", GetType().Name);
            _messageDialogService.Show(
                $"Erro ao inicializar: {ex.Message}",
                "Erro Interno",
                MessageDialogButton.OK,
                MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// Subclass-specific initialization logic (e.g., loading production run).
    /// </summary>
    protected abstract Task InitializeCoreAsync();

    /// <summary>
    /// Loads the current unfinished production run for the given egg grader.
    /// Falls back to <see cref="ClearScreenAsync"/> when no unfinished production run exists.
    /// </summary>
    protected async Task LoadCurrentRunForEggGraderAsync(Guid eggGraderId)
    {
        var currentProductionRun = await _productionRunService
            .FindUnfinishedByEggGraderIdAsync(eggGraderId);

        if (currentProductionRun == null)
        {
            // With no unfinished run, the screen is reset instead of keeping data from a previous
            // run.
            await ClearScreenAsync();
            return;
        }

        // The service returns a run with an id here, so the value is read without a check.
        await LoadProductionRunAsync(currentProductionRun.Id!.Value);
        // Replenishments go before consumables, so the requirement list is updated first once a
        // run is loaded.
        await RefreshReplenishments();
        await RefreshConsumables();
    }

    /// <summary>
    /// Clears the screen by resetting production run model and all collections.
    /// </summary>
    protected async Task ClearScreenAsync()
    {
        // Everything is reset in one UI callback, so bindings never see a cleared model still
        // paired with old selections or lists.
        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            if (ProductionRunModel != null)
            {
                DetachProductionRunModelHandlers(ProductionRunModel);
            }
            ProductionRunModel = new ProductionRunModel();
            SelectedProductionRunSupply = null;
            SelectedProductionRunProduct = null;
            SelectedReplenishment = null;
            SelectedConsumable = null;
            Replenishments.Clear();
            RefreshReplenishmentStats();
            Consumables.Clear();
            ProductionRunProductsWithReplenishments = [];
            // A new empty model has no status, so the screen shows as stopped.
            RefreshIsRunning();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Reference-counted suppression of external refresh triggers. While at least one suppression
    /// scope is active, <see cref="RequestProductionRunRefresh"/> only sets a pending flag
    /// instead of invoking an immediate fire-and-forget reload. When the outermost scope disposes,
    /// the pending flag is cleared and a pending refresh is replayed.
    /// </summary>
    protected IDisposable SuppressExternalRefresh()
    {
        Interlocked.Increment(ref _suppressRefreshCount);
        return new DisposableAction(() =>
        {
            // Only the scope that brings the count to zero clears the pending flag. Inner scopes
            // leave it set so a request made during any nested scope is still visible until the
            // outermost one ends.
            if (Interlocked.Decrement(ref _suppressRefreshCount) == 0)
            {
                // A refresh requested during suppression is replayed here, because the reload that
                // opened the scope may have fetched the server state before that change.
                if (Interlocked.Exchange(ref _refreshPending, 0) == 1)
                    RequestProductionRunRefresh();
            }
        });
    }

    /// <summary>
    /// Central entry point for refreshing the in-memory production run from an external trigger
    /// (entity update event, backend signal, debounced async op). Only marks a refresh as pending
    /// while suppression scopes are active and runs an immediate fire-and-forget reload otherwise.
    /// </summary>
    protected void RequestProductionRunRefresh()
    {
        // While any scope is open, an update event only records a pending refresh. This stops the
        // reload's own writes to ProductionRunModel from scheduling a second, overlapping reload.
        if (Volatile.Read(ref _suppressRefreshCount) > 0)
        {
            Interlocked.Exchange(ref _refreshPending, 1);
            return;
        }

        RefreshProductionRunAsync().LogExceptions(_logger, nameof(RefreshProductionRunAsync));
    }

    /// <summary>
    /// Per-async-flow exclusion with re-entrancy. Actions launched from UI commands and non-async
    /// callbacks run sequentially:
    /// - The initial entry acquires <see cref="_operationGate"/> and bumps
    ///   <see cref="_exclusiveDepth"/>. Any nested ExecuteExclusiveAsync in the same async
    ///   context sees the AsyncLocal value and bypasses re-acquisition, so the outer wrapper
    ///   stays exclusive across the entire inner call.
    /// - Handlers firing on a separate async flow do NOT see the outer's AsyncLocal value
    ///   (ExecutionContext is snapshotted per task/handler).
    /// <see cref="IsBusy"/> is driven by the outermost call only so nested callers don't race
    /// the property setter against the gate.
    /// </summary>
    protected async Task ExecuteExclusiveAsync(Func<CancellationToken, Task> action, CancellationToken ct)
    {
        // A depth above zero means this flow already holds the gate, so the action runs inline.
        // The counter still goes up and down so the outer finally returns the depth to exactly
        // zero.
        if (_exclusiveDepth.Value > 0)
        {
            _exclusiveDepth.Value++;
            try
            {
                await action(ct);
            }
            finally
            {
                _exclusiveDepth.Value--;
            }

            return;
        }

        // Only the outermost call in an async flow takes the gate. A nested call from the same
        // flow already sees a depth above zero and skips this wait; without that check it would
        // wait here on a gate its own caller holds and never get it.
        await _operationGate.WaitAsync(ct);
        // Set only after the wait succeeds. If the token cancels during WaitAsync, nothing has
        // been taken, so neither the depth nor IsBusy needs undoing.
        _exclusiveDepth.Value = 1;
        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            IsBusy = true;
            return Task.CompletedTask;
        });
        try
        {
            await action(ct);
        }
        finally
        {
            await _uiThreadHelper.RunOnUIThreadAsync(() =>
            {
                IsBusy = false;
                return Task.CompletedTask;
            });
            // Reset before Release so the next flow to get the gate never starts from this flow's
            // depth. The order inside finally keeps IsBusy false before the gate is free.
            _exclusiveDepth.Value = 0;
            _operationGate.Release();
        }
    }

    // ── Data Loading ────────────────────────────────────────────

    /// <summary>
    /// Refreshes all shared/reference data used by Production Run screens
    /// (egg production systems, production run/supply statuses and production states).
    /// Each refresh runs concurrently and populates its own collection.
    /// </summary>
    protected async Task RefreshReferenceDataAsync()
    {
        // The four loads run concurrently and write separate fields. If any one fails, the awaited
        // WhenAll throws and initialisation reports the error.
        await Task.WhenAll([
            RefreshEggProductionSystemsAsync(),
            RefreshProductionRunStatusesAsync(),
            RefreshProductionRunSupplyStatusesAsync(),
            RefreshProductionStatesAsync()
        ]);
    }

    /// <summary>
    /// Loads all egg production systems from the server and updates the ObservableCollection.
    /// </summary>
    protected async Task RefreshEggProductionSystemsAsync()
    {
        var eggProductionSystems = await _eggProductionSystemService.GetAllAsync();

        // The server call runs off the UI thread; only the bound collection is touched on the UI
        // thread.
        _uiThreadHelper.RunOnUIThread(() =>
        {
            EggProductionSystems.Clear();
            foreach (var system in eggProductionSystems)
            {
                EggProductionSystems.Add(system);
            }
        });
    }

    /// <summary>
    /// Loads all production run statuses from the server.
    /// </summary>
    protected async Task RefreshProductionRunStatusesAsync()
    {
        _productionRunStatuses = await _productionRunStatusService.GetAllAsync();
    }

    /// <summary>
    /// Loads all production run supply statuses from the server.
    /// </summary>
    protected async Task RefreshProductionRunSupplyStatusesAsync()
    {
        _productionRunSupplyStatuses = await _productionRunSupplyStatusService.GetAllAsync();
    }

    /// <summary>
    /// Loads all production states from the server.
    /// </summary>
    protected async Task RefreshProductionStatesAsync()
    {
        _productionStates = await _productionStateService.GetAllAsync();
    }

    /// <summary>
    /// Refreshes the egg grader used by the current production run model.
    /// </summary>
    protected async Task RefreshEggGraderAsync()
    {
        // With no grader, or a grader with no id, there is nothing to reload.
        if (ProductionRunModel.EggGrader?.Id == null) return;

        var eggGrader = await _eggGraderService.FindByIdAsync(
            ProductionRunModel.EggGrader.Id.Value,
            EggGraderUtil.ProductionRunIncludes
        );

        _uiThreadHelper.RunOnUIThread(() =>
        {
            // A grader the server no longer returns is cleared from the model. The change then
            // disables the settings command through the property handler.
            ProductionRunModel.EggGrader = eggGrader == null
                ? null
                : new EggGraderModel(eggGrader);
        });
    }

    /// <summary>
    /// Computes <see cref="IsRunning"/> from the current Production Run's status.
    /// </summary>
    protected void RefreshIsRunning()
        => IsRunning = ProductionRunModel?.ProductionRunStatus?.Code == "in_progress";

    // ── Model Setup ─────────────────────────────────────────────

    /// <summary>
    /// Loads a Production Run from the server by ID and sets it as the current model.
    /// </summary>
    /// <param name="productionRunId">The ID of the Production Run to load.</param>
    protected async Task LoadProductionRunAsync(Guid productionRunId)
    {
        // A missing run throws, unlike the unfinished-run lookup, which clears the screen instead.
        var productionRun = await _productionRunService.FindByIdAsync(
            productionRunId,
            ProductionRunUtil.Includes
        ) ?? throw new ProductionRunNotFoundException();

        await SetupProductionRunModelAsync(productionRun);
    }

    /// <summary>
    /// Sets up the ProductionRunModel on the UI thread with all necessary view configurations.
    /// Preserves selected Id from new model instance to maintain UI selection state.
    /// </summary>
    /// <param name="productionRun">The Production Run entity to set up.</param>
    protected async Task SetupProductionRunModelAsync(ProductionRun productionRun)
    {
        // Ids are captured before the model is replaced, because the new model holds new item
        // instances. Selection is restored by id; items that no longer exist leave the selection
        // null.
        var selectedProductionRunSupplyId = SelectedProductionRunSupply?.Id;
        var selectedProductionRunProductId = SelectedProductionRunProduct?.Id;

        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            if (ProductionRunModel != null)
            {
                // The old model's handlers are removed before it is replaced, so late change
                // events from a discarded model cannot reach this view model.
                DetachProductionRunModelHandlers(ProductionRunModel);
            }

            var model = new ProductionRunModel(productionRun);

            // HasReplenishments is copied from the last computed set before the model is
            // published. A bound view then never shows the new products without their highlight
            // while the next replenishment pass is still running.
            foreach(var prp in model.ProductionRunProducts)
            {
                if (prp.Id.HasValue)
                    prp.HasReplenishments =  ProductionRunProductsWithReplenishments.Contains(prp.Id.Value);
            }

            ProductionRunModel = model;
            SelectedProductionRunSupply = selectedProductionRunSupplyId == null
                ? null
                : ProductionRunModel.ProductionRunSupplies.FirstOrDefault(x => x.Id == selectedProductionRunSupplyId);
            SelectedProductionRunProduct = selectedProductionRunProductId == null
                ? null
                : ProductionRunModel.ProductionRunProducts.FirstOrDefault(x => x.Id == selectedProductionRunProductId);
            // Views are tied to the new model's collection instances, so sorting and grouping must
            // be set again every time the model is replaced.
            ConfigureProductionRunViews();
            // Handlers are attached after the selection and views are set up. Those setup steps
            // therefore never reach the change hooks.
            AttachProductionRunModelHandlers(ProductionRunModel);
            RefreshIsRunning();
        });
    }

    /// <summary>
    /// Configures ICollectionView instances for ProductionRunModel collections.
    /// Subclasses can override to customize sorting and grouping for their specific screens.
    /// </summary>
    protected virtual void ConfigureProductionRunViews()
    {
        // Active Production Run Products: sort by State (descending) then StartDate
        var productsView = CollectionViewSource.GetDefaultView(ProductionRunModel.ActiveProductionRunProducts);
        // Descending state order first, then oldest start first within the same state.
        productsView.SortDescriptions.Add(new SortDescription(nameof(ProductionRunProductModel.StateSortOrder), ListSortDirection.Descending));
        productsView.SortDescriptions.Add(new SortDescription(nameof(ProductionRunProductModel.StartDate), ListSortDirection.Ascending));

        // Configure supplies grouping/sorting
        var suppliesView = CollectionViewSource.GetDefaultView(ProductionRunModel.ProductionRunSupplies);

        // False sorts before true, so supplies not flagged as next come first, then by their own
        // order.
        suppliesView.SortDescriptions.Add(new SortDescription(nameof(ProductionRunSupplyModel.IsNext), ListSortDirection.Ascending));
        suppliesView.SortDescriptions.Add(new SortDescription(nameof(ProductionRunSupplyModel.SortOrder), ListSortDirection.Ascending));

        suppliesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProductionRunSupplyModel.ScopeGroupLabel)) );

        suppliesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProductionRunSupplyModel.IsNext)));

        // Groups by status id instead of object reference, so status instances from different
        // loads that share an id fall into one group.
        suppliesView.GroupDescriptions.Add(new ObjectByKeyGroupDescription<ProductionRunSupplyModel, ProductionRunSupplyStatus, Guid?>(
            item => item.ProductionRunSupplyStatus,
            item => item.Id));
    }

    /// <summary>
    /// Attaches event handlers to ProductionRunModel and ProductionRunModel navigation collections for PropertyChanged events.
    /// </summary>
    /// <param name="model"></param>
    protected void AttachProductionRunModelHandlers(ProductionRunModel model)
    {
        model.PropertyChanged += ProductionRunModel_PropertyChanged;
        model.ProductionBatchPropertyChanged += ProductionRunModel_ProductionBatchPropertyChanged;
        model.ProductionRunProductPropertyChanged += ProductionRunModel_ProductionRunProductPropertyChanged;
        model.ProductionRunSupplyPropertyChanged += ProductionRunModel_ProductionRunSupplyPropertyChanged;
        model.ProductionRunProducts.CollectionChanged += ProductionRunProducts_CollectionChanged;
    }

    /// <summary>
    /// Detaches event handlers from the ProductionRunModel and its navigation collections to prevent memory leaks.
    /// </summary>
    /// <param name="model"></param>
    protected void DetachProductionRunModelHandlers(ProductionRunModel model)
    {
        model.PropertyChanged -= ProductionRunModel_PropertyChanged;
        model.ProductionBatchPropertyChanged -= ProductionRunModel_ProductionBatchPropertyChanged;
        model.ProductionRunProductPropertyChanged -= ProductionRunModel_ProductionRunProductPropertyChanged;
        model.ProductionRunSupplyPropertyChanged -= ProductionRunModel_ProductionRunSupplyPropertyChanged;
        model.ProductionRunProducts.CollectionChanged -= ProductionRunProducts_CollectionChanged;
    }

    /// <summary>
    /// Called after ProductionRunModel has been changed. Subclasses can override to perform additional actions (setup stuff).
    /// </summary>
    /// <param name="oldValue"></param>
    /// <param name="newValue"></param>
    protected virtual void ProductionRunModelChanged(ProductionRunModel? oldValue, ProductionRunModel? newValue) { }

    /// <summary>
    /// Forwards the generated change hook to a virtual method subclasses can override.
    /// </summary>
    partial void OnProductionRunModelChanged(ProductionRunModel? oldValue, ProductionRunModel newValue)
        => ProductionRunModelChanged(oldValue, newValue);

    /// <summary>
    /// Keeps the HasReplenishments flag of each production run product in sync with the set.
    /// </summary>
    partial void OnProductionRunProductsWithReplenishmentsChanged(HashSet<Guid>? oldValue, HashSet<Guid> newValue)
    {
        // Runs on every set assignment. Products without an id keep their current flag.
        foreach (var prp in ProductionRunModel.ProductionRunProducts)
        {
            if (prp.Id.HasValue)
                prp.HasReplenishments = newValue.Contains(prp.Id.Value);
        }
    }

    /// <summary>
    /// When ProductionRunModel.ProductionRunProducts collection changes
    /// </summary>
    private void ProductionRunProducts_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnProductionRunProductsCollectionChanged(sender, e);
    }

    /// <summary>
    /// Virtual method to override ProductionRunModel.ProductionRunProducts collection changes
    /// </summary>
    protected virtual void OnProductionRunProductsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { }

    /// <summary>
    /// Handles property changes in ProductionRunModel to trigger updates in dependent properties.
    /// Ensures UI updates occur on the UI thread to maintain responsiveness.
    /// </summary>
    private void ProductionRunModel_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Model changes can come from background refreshes, so the switch and the subclass hook
        // always run on the UI thread.
        _uiThreadHelper.RunOnUIThread(() =>
        {

            switch (args.PropertyName)
            {
                case nameof(ProductionRunModel.EggGrader):
                    // The settings command depends on EggGrader, so its CanExecute is re-evaluated
                    // whenever the grader changes.
                    ShowEggGraderSettingsCommand.NotifyCanExecuteChanged();
                    break;
                case nameof(ProductionRunModel.ProductionRunStatus):
                    RefreshIsRunning();
                    break;
            }

            OnProductionRunModelPropertyChanged(sender, args);
        });
    }

    /// <summary>
    /// Virtual method to override ProductionRunModel property change of a ProductionRunModel property
    /// </summary>
    protected virtual void OnProductionRunModelPropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
    }

    /// <summary>
    /// Virtual method to override ProductionRunModel property change of a ProductionBatch property
    /// </summary>
    protected virtual void ProductionRunModel_ProductionBatchPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// When a ProductionRunModel property change of a ProductionRunProduct property
    /// </summary>
    private void ProductionRunModel_ProductionRunProductPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _uiThreadHelper.RunOnUIThread(() =>
        {
            // Get the production run product model from sender
            if (sender is not ProductionRunProductModel productionRunProductModel)
                return;

            OnProductionRunProductPropertyChanged(productionRunProductModel, e);
        });
    }

    /// <summary>
    /// Virtual method to override ProductionRunModel property change of a ProductionRunProduct property
    /// </summary>
    protected virtual void OnProductionRunProductPropertyChanged(ProductionRunProductModel productionRunProductModel,
        PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// When a ProductionRunModel property change of a ProductionRunSupply property
    /// </summary>
    private void ProductionRunModel_ProductionRunSupplyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _uiThreadHelper.RunOnUIThread(() =>
        {
            // Get the production run supply model from sender
            if (sender is not ProductionRunSupplyModel productionRunSupplyModel)
                return;

            OnProductionRunSupplyPropertyChanged(productionRunSupplyModel, e);
        });
    }

    /// <summary>
    /// Virtual method to override ProductionRunModel property change of a ProductionRunSupply property
    /// </summary>
    protected virtual void OnProductionRunSupplyPropertyChanged(ProductionRunSupplyModel productionRunSupplyModel,
        PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Refreshes the Production Run by reloading from the server.
    /// </summary>
    protected async Task RefreshProductionRunAsync()
    {
        // A model that has never been loaded has no id, so there is nothing to reload.
        if (!ProductionRunModel.Id.HasValue)
            return;

        var productionRunId = ProductionRunModel.Id.Value;

        // Suppress external refresh requests while this reload runs, so intermediate
        // mutations to ProductionRunModel do not recursively schedule a second reload.
        using var _ = SuppressExternalRefresh();

        var refreshedProductionRun = await _productionRunService.FindByIdAsync(
            productionRunId,
            ProductionRunUtil.Includes
        ) ?? throw new ProductionRunNotFoundException();

        await SetupProductionRunModelAsync(refreshedProductionRun);

        // Recalculate replenishments and consumables in case the grader's EggGraderEquipments
        // (including zones) changed.
        await RefreshReplenishments();
        await RefreshConsumables();
    }

    // ── Commands ────────────────────────────────────────────────

    /// <summary>
    /// Opens the Production Requirements Overview dialog to see all egg type requirements.
    /// </summary>
    [RelayCommand]
    public async Task ShowProductionRequirementsOverview()
    {
        // The overview needs a destination location; without one the command does nothing.
        if (ProductionRunModel.DestinationLocation == null) return;
        // The first active batch's system is used as the primary one; with no batches it is null
        // and passed as null.
        var primaryEggProductionSystem = ProductionRunModel.ActiveProductionBatches.FirstOrDefault()?.EggProductionSystem ;

        var viewModel = new ProductionRequirementsOverviewViewModel(ProductionRunModel.DestinationLocation.Id!.Value, primaryEggProductionSystem?.Id);
        var dialog = new ProductionRequirementsOverviewDialog(viewModel);
        dialog.ShowDialog();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Opens the Egg Grader Settings dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowEggGraderSettings))]
    public async Task ShowEggGraderSettings()
    {
        if (ProductionRunModel.EggGrader?.Id == null) return;

        var dialog = new EggGraderSettingsDialog(ProductionRunModel.EggGrader.Id.Value);
        dialog.ShowDialog();

        await Task.CompletedTask;
    }

    /// <summary>
    /// Determines whether the Egg Grader Settings dialog can be shown.
    /// </summary>
    protected bool CanShowEggGraderSettings() => ProductionRunModel.EggGrader?.Id != null;

    // ── Helper Methods ──────────────────────────────────────────

    /// <summary>
    /// Computes stats from the Replenishments collection after a refresh.
    /// - WithoutStock = required product types with zero stock
    /// - RunningLow = required product types with stock &lt; 2 bowls
    /// </summary>
    protected void RefreshReplenishmentStats()
    {
        // Lines are folded back to their parent requirement so a product type with several
        // packaging lines is counted once.
        var uniqueReplenishments = Replenishments
            .Select(r => r.Parent)
            .Distinct();

        var withoutStockCount = 0;
        var runningLowCount = 0;

        foreach (var repl in uniqueReplenishments)
        {
            if (repl.IsRequired)
            {
                // Zero or negative stock counts only as "without stock", never also as "running
                // low", so the two counts never overlap.
                if (repl.Stock > 0)
                {
                    if (repl.IsRunningLow) runningLowCount++;
                }
                else
                {
                    withoutStockCount++;
                }
            }
        }

        _uiThreadHelper.RunOnUIThread(() =>
        {
            ReplenishmentsWithoutStockCount = withoutStockCount;
            HasReplenishmentsWithoutStock = withoutStockCount > 0;

            ReplenishmentsRunningLowCount = runningLowCount;
            HasReplenishmentsRunningLow = runningLowCount > 0;
        });
    }
    private readonly ThrottleDebounce.RateLimitedFunc<Task> _refreshReplenishmentsDebounced;
    /// <summary>
    /// Calls swallowed by the debouncer may return null. Falling back to a completed task lets
    /// callers always await the result.
    /// </summary>
    private async Task RefreshReplenishmentsDebounced()
        => await (_refreshReplenishmentsDebounced() ?? Task.CompletedTask);

    /// <summary>
    /// Populates the <see cref="Replenishments"/> collection with the results of a freshly built
    /// <see cref="ProductionReplenishmentService.CalculateReplenishmentsAsync"/> pass. No-op when
    /// the production run model is not configured (no ID yet, e.g. before the first load).
    /// When a product with a next packaging has necessary replenishments, the next packaging is
    /// promoted and <see cref="OnReplenishmentsPromotedPackagingAsync"/> is called instead.
    /// </summary>
    protected async Task RefreshReplenishments()
    {
        if (ProductionRunModel?.Id == null) return;

        var hasChanges = false;

        // First pass: a product whose next packaging already has necessary replenishments gets
        // that packaging promoted. When any product is promoted, the full calculation is skipped
        // and the hook decides what to reload.
        foreach (var productionRunProduct in ProductionRunModel.ProductionRunProducts)
        {
            if (productionRunProduct.Id is Guid productionRunProductId && productionRunProduct.NextProductPackaging != null)
            {
                if (await _productionReplenishmentService.HasNecessaryReplenishmentsAsync(
                        ProductionRunModel, productionRunProductId, true))
                {
                    hasChanges = true;

                    _uiThreadHelper.RunOnUIThread(() =>
                    {
                        // Runs on the UI thread because the product is bound. The next packaging
                        // is cleared after being copied so the same product is not promoted again
                        // on the next pass.
                        productionRunProduct.ProductPackaging = productionRunProduct.NextProductPackaging;
                        productionRunProduct.NextProductPackaging = null;
                    });
                }
            }
        }

        if (hasChanges)
        {
            await OnReplenishmentsPromotedPackagingAsync();
            return;
        }

        // Runs only when no packaging was promoted, so the list is always computed from the
        // packaging the products hold now.
        var replenishments = await _productionReplenishmentService.CalculateReplenishmentsAsync(
            ProductionRunModel, null, false, false, true);

        _uiThreadHelper.RunOnUIThread(() =>
        {
            Replenishments.Clear();
            foreach (ProductionReplenishmentModel repl in replenishments)
            {
                // If no packaging lines, show one row for consistency (qtd shows 0 in UI)
                if (repl.Lines.Count == 0)
                {
                    var line = new ProductionReplenishmentLineModel
                    {
                        Parent = repl,
                    };
                    Replenishments.Add(line);
                }
                else
                {
                    foreach (var line in repl.Lines)
                    {
                        Replenishments.Add(line);
                    }
                }
            }

            // Stats are read from Replenishments, so they are computed inside the same UI
            // callback, after the collection has been rebuilt.
            RefreshReplenishmentStats();
        });

        // Calculate PTL button highlight flags per ProductionRunProduct
        var productionRunProductsWithReplenishments = new HashSet<Guid>();

        foreach (var prp in ProductionRunModel.ProductionRunProducts)
        {
            if (prp.Id is Guid prpId)
            {
                var hasNecessary = await _productionReplenishmentService.HasNecessaryReplenishmentsAsync(
                    ProductionRunModel, prpId, false);
                if (hasNecessary)
                    productionRunProductsWithReplenishments.Add(prpId);
            }
        }

        _uiThreadHelper.RunOnUIThread(() =>
        {
            ProductionRunProductsWithReplenishments = productionRunProductsWithReplenishments;
        });
    }

    /// <summary>
    /// Called after a product's next packaging has been promoted.
    /// Subclasses can override to perform additional actions.
    /// </summary>
    protected virtual async Task OnReplenishmentsPromotedPackagingAsync() { }

    /// <summary>
    /// Loads all consumables (material and capacity) for the current Egg Grader,
    /// including stock levels at the grader's virtual locations.
    /// </summary>
    protected async Task RefreshConsumables()
    {
        // Consumables are tied to the grader's zones, so a run without a grader leaves the list as
        // it is.
        if (ProductionRunModel?.EggGrader == null) return;

        // Fetch virtual locations for this egg grader (one per Zone)
        var eggGraderId = ProductionRunModel.EggGrader.Id!.Value;
        var locations = await _locationService.GetVirtualForEggGraderAsync(eggGraderId);

        // Fetch stock levels for all virtual locations at once
        var inventoryFilter = new InventoryFilter
        {
            LocationIds = locations.Select(x => x.Id!.Value).ToList(),
            IncludeVirtual = true
        };
        var stockLevels = await _inventoryService.GetStockLevelsAsync(inventoryFilter, true, false);

        // Deduplicate: keep only the latest stock level per (Product, EggGraderTrackNum)
        // Virtual locations have EggGraderTrackNum set, so grouping by product + track num
        // naturally deduplicates overlapping solo/dual virtual locations
        stockLevels = stockLevels
            .Where(x => x.Available > 0)
            .OrderByDescending(x => x.LastEnteredAt)
            .GroupBy(x => x.Product.Id)
            .SelectMany(pg => pg
                .GroupBy(x => x.Location.EggGraderTrackNum)
                .Select(tg => tg.First()))
            .ToList();

        var consumableModels = new List<ConsumableModel>();

        // Create one consumable per equipment consumable row, looking up stock by product + matching virtual location
        foreach (var (equipment, consumable) in (ProductionRunModel?.EggGrader?.EggGraderEquipments ?? new ObservableCollection<EggGraderEquipmentModel>())
            .SelectMany(e => e.EggGraderEquipmentConsumables ?? new ObservableCollection<EggGraderEquipmentConsumableModel>(),
                (equipment, consumable) => (equipment, consumable)))
        {
            // Find the virtual location for this equipment's zone
            var matchingLocation = locations.First(l => l.EggGraderTrackNum == equipment.EggGraderTrack);

            // Look up stock for this product on this equipment's track, as the rows were deduplicated
            var stockLevel = stockLevels.FirstOrDefault(x =>
                x.Product.Id == consumable.Product.Id && x.Location.EggGraderTrackNum == equipment.EggGraderTrack);

            var model = new ConsumableModel
            {
                EggGraderEquipment = equipment.GetEntity(),
                Product = consumable.Product,
                Zone = equipment.EggGraderTrack,
                Location = matchingLocation,
                StockLevel = stockLevel
            };

            consumableModels.Add(model);
        }

        _uiThreadHelper.RunOnUIThread(() =>
        {
            Consumables.Clear();
            foreach (var model in consumableModels)
            {
                Consumables.Add(model);
            }
        });
    }

    /// <summary>
    /// Cleans up all resources and EntityEventStore subscriptions.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        // Detach production-run model handlers so no further reloads are triggered after disposal.
        DetachProductionRunModelHandlers(ProductionRunModel!);
        // Disposing the subscriptions stops all store handlers. After this point no event-driven
        // refresh is started.
        _disposables.Dispose();
        _operationGate.Dispose();
        await base.DisposeAsyncCore();
    }
}
