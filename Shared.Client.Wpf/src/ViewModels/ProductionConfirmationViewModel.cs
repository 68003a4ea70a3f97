/*
 * Drives a terminal screen that lists the batch-product rows of the egg grader's unfinished
 * production run and lets the operator confirm, simulate, manually register or preprint boxes.
 * Startup loads the session's terminal, grader and series, then loads the rows and the
 * production-system filter in parallel. Entity change events for documents and production runs
 * trigger a row reload, and terminal changes reload the terminal. The box commands wrap their work
 * in an exclusive gate that also drives IsBusy, and they suppress event-driven reloads while they
 * run. After their own service call they reload the rows themselves, and any label they print uses
 * data from the freshly reloaded selected row.
 */
namespace Shared.Client.Wpf.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Services;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Disposables;
using Shared.Common.Dtos;
using Shared.Common.Dtos.Print;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

#nullable enable

/// <summary>
/// Represents the view model for managing production runs on egg production terminals.
/// Handles loading, displaying, and updating production run and egg grader information for the selected terminal,
/// as well as responding to changes in application data or settings.
/// </summary>
/// <remarks>
/// The view is refreshed every time a document, production run or terminal changes.
/// This view model is typically used to coordinate data binding and event handling for views that display production
/// operations conducted in the egg farm.
/// </remarks>
public partial class ProductionConfirmationViewModel : ViewModelBase
{
  /// <summary>
  /// Admits one exclusive operation at a time. The count of 1 makes it a mutex, and
  /// ExecuteExclusiveAsync is its only taker and releaser.
  /// </summary>
  private readonly SemaphoreSlim _operationGate = new(1, 1);
  /// <summary>
  /// Nesting depth of ExecuteExclusiveAsync within the current async flow. Because it is an
  /// AsyncLocal, a nested call inside an exclusive action sees a depth above zero, while an
  /// unrelated concurrent command sees zero and waits on the gate.
  /// </summary>
  private readonly AsyncLocal<int> _exclusiveDepth = new();
  private readonly DocumentPrintingService _documentPrintingService;
  private readonly IEggProductionSystemService _eggProductionSystemService;
  private readonly ILogger<ProductionConfirmationViewModel> _logger;
  private readonly ILocationService _locationService;
  private readonly IMessageDialogService _messageDialogService;
  private readonly IProductionRunService _productionRunService;
  private readonly ISeriesService _seriesService;
  private readonly ITerminalService _terminalService;
  private readonly Managers.SessionManager _sessionManager;
  private readonly IEntityEventStore _entityEventStore;
  private Terminal? _terminal;
  private Location? _terminalBuilding;
  private Series? _terminalSeries;
  private EggGrader? _eggGrader;
  private EggGraderModel? _eggGraderModel;
  /// <summary>
  /// Count of open SuppressExternalRefresh scopes. While it is above zero, RequestItemsRefresh
  /// drops event-driven reloads instead of queuing them.
  /// </summary>
  private int _suppressRefreshCount;

  [ObservableProperty]
  private DateTime productionDate = DateTime.Today;

  [ObservableProperty]
  private ObservableCollection<EggProductionSystem> eggProductionSystems = [];

  [ObservableProperty]
  private ObservableCollection<ProductionRunProductBatchModel> items = [];

  [ObservableProperty]
  private EggProductionSystem? selectedEggProductionSystem;

  /// <summary>
  /// Changing the selection re-evaluates every command's CanExecute and raises change notifications
  /// for the four IsSelectedItem flags, so the buttons follow the selected row.
  /// </summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutRobotReadCommand))]
  [NotifyCanExecuteChangedFor(nameof(ManualConfirmCommand))]
  [NotifyCanExecuteChangedFor(nameof(PreprintLabelsCommand))]
  [NotifyCanExecuteChangedFor(nameof(IncExpProductionCommand))]
  [NotifyCanExecuteChangedFor(nameof(IncrementProductionCommand))]
  [NotifyCanExecuteChangedFor(nameof(IncrementProductionFirstCommand))]
  [NotifyCanExecuteChangedFor(nameof(ConfirmProductionBatchCommand))]
  [NotifyPropertyChangedFor(nameof(IsSelectedItemEggGrader))]
  [NotifyPropertyChangedFor(nameof(IsSelectedItemManual))]
  [NotifyPropertyChangedFor(nameof(IsSelectedItemBoxed))]
  [NotifyPropertyChangedFor(nameof(IsSelectedItemBulk))]
  private ProductionRunProductBatchModel? selectedItem;

  [ObservableProperty]
  private int openCount;

  [ObservableProperty]
  private int closedCount;

  [ObservableProperty]
  private int awaitingConfirmationCount;

  /// <summary>
  /// When true, simulated confirmations and simulated labelling also print a box label.
  /// ManualConfirm prints regardless of this flag.
  /// </summary>
  [ObservableProperty]
  private bool printSimulatedLabels = true;

  /// <summary>
  /// Takes every collaborator from injection, subscribes to entity change events and configures
  /// grouping and sorting on the Items view. Nothing is loaded here; data arrives through
  /// InitializeAsync.
  /// </summary>
  public ProductionConfirmationViewModel(
    DocumentPrintingService documentPrintingService,
    IEggProductionSystemService eggProductionSystemService,
    ILogger<ProductionConfirmationViewModel> logger,
    ILocationService locationService,
    IMessageDialogService messageDialogService,
    IProductionRunService productionRunService,
    ISeriesService seriesService,
    ITerminalService terminalService,
    IEntityEventStore entityEventStore,
    Managers.SessionManager sessionManager)
  {
    this._documentPrintingService = documentPrintingService;
    this._eggProductionSystemService = eggProductionSystemService;
    this._logger = logger;
    this._locationService = locationService;
    this._messageDialogService = messageDialogService;
    this._productionRunService = productionRunService;
    this._seriesService = seriesService;
    this._terminalService = terminalService;
    this._entityEventStore = entityEventStore;
    this._sessionManager = sessionManager;

    // Document changes only request a reload, which is skipped while a command holds a suppression
    // scope.
    this._entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt =>
    {
      this.RequestItemsRefresh();
    });

    this._entityEventStore.RegisterHandler<EntityChangedEvent<ProductionRun, Guid>>(evt =>
    {
      this.RequestItemsRefresh();
    });

    // A terminal change reloads the terminal, grader and series; an exception from that reload
    // is logged.
    this._entityEventStore.RegisterHandler<EntityChangedEvent<Terminal, Guid>>(evt =>
    {
      _ = this.RefreshTerminalAsync().LogExceptions(this._logger, nameof(this.RefreshTerminalAsync));
    });

    // The grouping and sorting belong to the default view of this particular collection instance.
    // Items must therefore be updated with Clear and Add, as the code does, and not replaced by a
    // new collection, or the new instance would show ungrouped and unsorted.
    ICollectionView view = CollectionViewSource.GetDefaultView(this.Items);
    view.GroupDescriptions.Clear();
    // Rows are grouped by their batch, so one batch with three products shows as one group of
    // three rows.
    view.GroupDescriptions.Add(new PropertyGroupDescription("ProductionBatch"));
    view.SortDescriptions.Clear();
    // Newest batch first; inside a batch, rows are ordered by descending state sort order and then
    // by the most recent start date. These property paths are strings, so renaming a model
    // property breaks the sort without a compile error.
    view.SortDescriptions.Add(new SortDescription("ProductionBatch.StartDateTime", ListSortDirection.Descending));
    view.SortDescriptions.Add(new SortDescription("ProductionRunProduct.StateSortOrder", ListSortDirection.Descending));
    view.SortDescriptions.Add(new SortDescription("ProductionRunProduct.StartDate", ListSortDirection.Descending));
  }

  /// <summary>
  /// Each pair of flags is false when nothing is selected. With a selection, exactly one flag of
  /// each pair is true, so a view can switch between grader and manual, and between boxed and bulk.
  /// </summary>
  public bool IsSelectedItemEggGrader => this.SelectedItem != null && this.SelectedItem.ProductionRunProduct.IsManual == false;
  public bool IsSelectedItemManual => this.SelectedItem != null && this.SelectedItem.ProductionRunProduct.IsManual == true;
  public bool IsSelectedItemBoxed => this.SelectedItem != null && this.SelectedItem.ProductionRunProduct.ProductPackaging != null;
  public bool IsSelectedItemBulk => this.SelectedItem != null && this.SelectedItem.ProductionRunProduct.ProductPackaging == null;

  /// <summary>
  /// Returns a scope that blocks event-driven reloads until it is disposed. Scopes stack: with two
  /// overlapping commands the count is 2, and after one finishes it is 1, so reloads stay blocked
  /// until both are done. Interlocked keeps the count exact when scopes open and close on different
  /// threads.
  /// </summary>
  protected IDisposable SuppressExternalRefresh()
  {
    Interlocked.Increment(ref this._suppressRefreshCount);

    return new DisposableAction(() =>
    {
      Interlocked.Decrement(ref this._suppressRefreshCount);
    });
  }

  /// <summary>
  /// Entry point for event-driven reloads. It is fire-and-forget, with failures only logged.
  /// </summary>
  protected void RequestItemsRefresh()
  {
    // A change event that arrives during a command is discarded, not deferred. The command's own
    // call to RefreshItemsAsync is what brings the rows up to date.
    if (Volatile.Read(ref this._suppressRefreshCount) > 0)
    {
      return;
    }

    _ = this.RefreshItemsAsync().LogExceptions(this._logger, nameof(this.RefreshItemsAsync));
  }

  /// <summary>
  /// Runs the action under the single-operation gate. The first entry waits on the semaphore, sets
  /// the depth to 1 and shows IsBusy on the UI thread. A nested entry in the same async flow only
  /// raises the depth and runs the action directly, because a second wait on the non-reentrant
  /// semaphore would never return. On the way out, the first entry clears IsBusy, resets the depth
  /// and releases the gate even if the action throws. The exception still propagates to the calling
  /// command's catch.
  /// </summary>
  private async Task ExecuteExclusiveAsync(
    Func<CancellationToken, Task> action, CancellationToken ct)
  {
    // Reentrancy guard: nested calls detected via AsyncLocal depth counter
    if (this._exclusiveDepth.Value > 0)
    {
      this._exclusiveDepth.Value++;

      try { await action(ct); }
      finally { this._exclusiveDepth.Value--; }

      return;
    }

    // First entry: acquire lock and set depth AND set IsBusy synchronously on UI thread 
    await this._operationGate.WaitAsync(ct);
    this._exclusiveDepth.Value = 1;

    await this._uiThreadHelper.RunOnUIThreadAsync(() =>
    {
      this.IsBusy = true;

      return Task.CompletedTask;
    });

    try
    {
      await action(ct);
    }
    finally
    {
      // IsBusy is cleared before the gate is released, so the next waiting operation can set it
      // again without this line then overwriting it.
      await this._uiThreadHelper.RunOnUIThreadAsync(() =>
      {
        this.IsBusy = false;

        return Task.CompletedTask;
      });

      this._exclusiveDepth.Value = 0;
      this._operationGate.Release();
    }
  }  

  /// <summary>
  /// Load failures do not propagate. They are logged and shown in a dialog, and the screen keeps
  /// whatever state was loaded before the failure.
  /// </summary>
  protected override async Task InitializeAsync()
  {
    try
    {
      await this.LoadDataAsync();
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao inicializar ProductionRunViewModel");

      this._messageDialogService.Show(
        $"Erro ao inicializar: {ex.Message}",
        "Erro Interno",
        MessageDialogButton.OK,
        MessageDialogIcon.Error);
    }
  }  

  /// <summary>
  /// The order matters: RefreshItemsAsync returns without doing anything until RefreshTerminalAsync
  /// has set the grader.
  /// </summary>
  private async Task LoadDataAsync()
  {
    // Load terminal
    await this.RefreshTerminalAsync();

    // Load data
    await this.RefreshData();
  }

  /// <summary>
  /// Reloads the terminal and the cached grader, grader model, series and building for the
  /// session's terminal. It throws when the session has no terminal, when the terminal is not found
  /// or when it has no grader. Seeing the grader's unfinished run requires all three to be present.
  /// </summary>
  protected async Task RefreshTerminalAsync()
  {
    if (this._sessionManager.TerminalId == null)
    {
      throw new InvalidOperationException("Sessão sem terminal");
    }

    Terminal? terminal = await this._terminalService.FindByIdAsync(
          this._sessionManager.TerminalId.Value,
          [
            "Series",
            "Location",
            "ComponentLocation",
            "FinishedProductLocation",
            "EggGrader",
            "EggGrader.PackingCenterLocation"
          ]);
    // The includes above load the grader and its packing centre location together with the
    // terminal, so the grader is read straight from the terminal without a second query.
    this._terminal = terminal ?? throw new Exception("Terminal não encontrado");
    this._eggGrader = this._terminal.EggGrader ?? throw new Exception("Terminal sem classificadora definida");
    this._eggGraderModel = new EggGraderModel(this._eggGrader);

    // SeriesId and LocationId are dereferenced with the null-forgiving operator, so a terminal
    // without them makes .Value throw InvalidOperationException.
    this._terminalSeries = await this._seriesService.FindByIdAsync(this._terminal.SeriesId!.Value);

    this._terminalBuilding = await this._locationService.FindByIdAsync(this._terminal.LocationId!.Value);

    // Climbs a single level: a terminal location with a parent is replaced by that parent, and a
    // location with no parent is used as it is.
    if (this._terminalBuilding.ParentId != null)
    {
      this._terminalBuilding = await this._locationService.FindByIdAsync(this._terminalBuilding.ParentId.Value);
    }
  }

  /// <summary>
  /// Starts both loads before awaiting either, so they run concurrently. WhenAll waits for both and
  /// rethrows a failure to the caller.
  /// </summary>
  protected async Task RefreshData()
  {
    Task[] tasks =
    [
      this.RefreshItemsAsync(),
      this.RefreshEggProductionSystems()
    ];

    await Task.WhenAll(tasks);
  }

  /// <summary>
  /// Rebuilds the rows from the grader's unfinished production run. With no grader loaded it returns
  /// early and the current rows stay as they are; with no unfinished run the rows are cleared.
  /// </summary>
  protected async Task RefreshItemsAsync()
  {
    if (this._eggGrader == null)
    {
      return;
    }

    // Only the unfinished run of this terminal's grader is shown, and ProductionRunUtil.Includes
    // supplies the related data the models below read.
    ProductionRun? unfinishedProductionRun = await this._productionRunService.FindUnfinishedByEggGraderIdAsync(
      this._eggGrader.Id!.Value,
      ProductionRunUtil.Includes);

    if (unfinishedProductionRun == null)
    {
      // The rows, selection and counters are changed on the UI thread because the bound collection
      // and properties notify the view.
      this._uiThreadHelper.RunOnUIThread(() =>
      {
        this.Items.Clear();
        this.SelectedItem = null;
        this.RefreshStats();
      });

      return;
    }

    // The query below is deferred; it is enumerated inside the UI-thread delegate, where the rows
    // are rebuilt.
    ProductionRunModel productionRun = new(unfinishedProductionRun);

    // One row per batch-product pair of the chosen production system ("Todos" has no id and keeps
    // every batch): batches with no product rows add nothing, and draft products are left out.
    IEnumerable<ProductionRunProductBatchModel> productionRunProductBatches = productionRun.ActiveProductionBatches
      .Where(pb => this.SelectedEggProductionSystem?.Id == null || pb.EggProductionSystem?.Id == this.SelectedEggProductionSystem.Id)
      .Where(pb => pb.ProductionRunProductBatches != null && pb.ProductionRunProductBatches.Any())
      .SelectMany(pb => pb.ProductionRunProductBatches!)
      .Where(x => x.ProductionRunProduct != null && x.ProductionRunProduct.IsNotDraft);

    this._uiThreadHelper.RunOnUIThread(() =>
    {
      // The selection is kept by Id rather than by reference, because the rebuild creates new row
      // objects.
      Guid? selectedItemId = this.SelectedItem?.Id;

      this.Items.Clear();

      foreach (ProductionRunProductBatchModel productionRunProductBatch in productionRunProductBatches)
      {
        this.Items.Add(productionRunProductBatch);
      }

      // If the previously selected row no longer exists, for example after its product left the
      // filter, the selection becomes null. The commands then disable through the
      // NotifyCanExecuteChangedFor attributes on SelectedItem.
      this.SelectedItem = selectedItemId == null ? null : this.Items.FirstOrDefault(x => x.Id == selectedItemId);
      this.RefreshStats();
    });
  }

  protected void RefreshStats()
  {
    // Calculate distinct ProductionBatch states across all visible rows.
    // Each batch may appear on multiple rows (one per product it contains),
    // but must be counted only once.
    int awaitingConfirmationCount = this.Items
      .Select(r => r.ProductionBatch)
      .Distinct()
      .Count(b => b.IsAwaitingFinishedProductsConfirmation);

    // OpenCount is the number of rows, not batches. With two batches, one of three rows that is
    // awaiting and one of two rows that is not, OpenCount is 5 and AwaitingConfirmationCount is 1.
    this._uiThreadHelper.RunOnUIThread(() =>
    {
      this.OpenCount = this.Items.Count;
      this.AwaitingConfirmationCount = awaitingConfirmationCount;
    });
  }

  /// <summary>
  /// Rebuilds the production-system filter list. The service call runs inside the UI-thread
  /// delegate, so the list is cleared only after the fetch completes.
  /// </summary>
  protected async Task RefreshEggProductionSystems()
  {
    // Refresh modalities
    await this._uiThreadHelper.RunOnUIThreadAsync(async () =>
    {
      List<EggProductionSystem> eggProductionSystems = await this._eggProductionSystemService.GetAllAsync();

      this.EggProductionSystems.Clear();
      this.EggProductionSystems.Add(new EggProductionSystem { Name = "Todos" });

      foreach (EggProductionSystem eggProductionSystem in eggProductionSystems)
      {
        this.EggProductionSystems.Add(eggProductionSystem);
      }
    });
  }

  /// <summary>
  /// Simulates a labelled box for the selected row: the service registers it and returns its code,
  /// the rows reload, and a label is printed when PrintSimulatedLabels is on.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanIncExpProduction))]
  private async Task IncExpProduction()
  {
    try
    {
      using (this.SuppressExternalRefresh())
      {
        // Execution repeats the CanExecute checks except the finished-goods check, and adds checks
        // for the run and its grader. Any failure returns silently with no message.
        if (this.SelectedItem == null ||
        this.SelectedItem.ProductionBatch == null ||
        this.SelectedItem.ProductionRunProduct == null ||
        this.SelectedItem.ProductionRunProduct.ProductionRun == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct.ProductionState?.Code != "inProgress")
        {
          return;
        }

        ProductionRunModel productionRun = this.SelectedItem.ProductionRunProduct.ProductionRun;
        if (productionRun.EggGrader == null)
        {
          return;
        }

        await this.ExecuteExclusiveAsync(async _ =>
        {
          // Requires a boxed row, because the GTIN is taken from the product packaging.
          string boxCode = await this._productionRunService.ReportBoxLabeledSimulatedAsync(
            productionRun.Id!.Value,
            this.SelectedItem.ProductionBatch.Id!.Value,
            this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN);

          // The reload happens before printing, so PrintBoxLabel reads the re-selected row. If
          // that row disappeared in the reload, no label is printed.
          await this.RefreshItemsAsync();

          // When the print-options dialog is cancelled, the simulated box is already registered
          // and only the label is skipped.
          if (this.PrintSimulatedLabels)
          {
            PrintOptions? printOptions = await this.GetPackagingLabelsPrintOptionsAsync();
            if (printOptions == null)
            {
              return;
            }

            await this.PrintBoxLabel(printOptions, boxCode);
          }
        }, CancellationToken.None);
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao incrementar produção");

      this._messageDialogService.Show(
       $"Erro: {ex.Message}",
       "Erro Interno",
       MessageDialogButton.OK,
       MessageDialogIcon.Error);
    }
  }

  /// <summary>
  /// Enabled only for a row whose batch's finished goods are not yet confirmed and whose product is
  /// in the "inProgress" state.
  /// </summary>
  private bool CanIncExpProduction()
  {
    if (this.SelectedItem == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionBatch == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionBatch.FinishedGoodsConfirmed)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Confirms one of the row's unconfirmed boxes, chosen from a search dialog. If the dialog
  /// returns no box, it simulates a confirmation instead and may print a label for it.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanIncrementProduction))]
  private async Task IncrementProduction()
  {
    try
    {
      using (this.SuppressExternalRefresh())
      {
        if (this.SelectedItem == null ||
        this.SelectedItem.ProductionBatch == null ||
        this.SelectedItem.ProductionRunProduct == null ||
        this.SelectedItem.ProductionRunProduct.ProductionRun == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct.ProductionState?.Code != "inProgress")
        {
          return;
        }

        ProductionRunModel productionRun = this.SelectedItem.ProductionRunProduct.ProductionRun;
        if (productionRun.EggGrader == null)
        {
          return;
        }

        // Only boxes not yet confirmed are offered; an empty list still opens the dialog.
        List<ProductionRunBoxModel> unconfirmedProductionRunBoxes = this.SelectedItem.ProductionRunBoxes
          .Where(x => !x.IsConfirmed)
          .ToList();
        ProductionRunBoxSearchDialog dialog = new(unconfirmedProductionRunBoxes);
        bool? result = dialog.ShowDialog();
        // Only an explicit false cancels; a null dialog result proceeds with whatever
        // dialog.Result holds.
        if (result == false)
        {
          // Operation cancelled
          return;
        }

        await this.ExecuteExclusiveAsync(async _ =>
        {
          // A chosen box is confirmed through the grader using its id, the batch code, the
          // packaging GTIN and the box's code. No box chosen means a simulated confirmation for
          // the run and batch.
          ProductionRunBox? selectedBox = dialog.Result;

          if (selectedBox != null)
          {
            await this._productionRunService.ConfirmBoxAsync(
              productionRun.EggGrader.Id!.Value,
              this.SelectedItem.ProductionBatch.BatchCode,
              this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN,
              selectedBox.BoxCode);
          }
          else
          {
            // The simulated path gets its box code from the service; only this path may print a
            // label.
            string boxCode = await this._productionRunService.ConfirmBoxSimulatedAsync(
              productionRun.Id!.Value,
              this.SelectedItem.ProductionBatch.Id!.Value,
              this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN);

            if (this.PrintSimulatedLabels)
            {
              PrintOptions? printOptions = await this.GetPackagingLabelsPrintOptionsAsync();
              if (printOptions != null)
              {
                await this.PrintBoxLabel(printOptions, boxCode);
              }
            }
          }

          // The list is reloaded after a confirmation or a simulation, also when the print options
          // dialog is cancelled.
          await this.RefreshItemsAsync();
        }, CancellationToken.None);
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao incrementar produção");

      this._messageDialogService.Show(
       $"Erro: {ex.Message}",
       "Erro Interno",
       MessageDialogButton.OK,
       MessageDialogIcon.Error);
    }
  }

  private bool CanIncrementProduction()
  {
    if (this.SelectedItem == null)
    {
      return false;
    }

    if (this.SelectedItem?.ProductionBatch == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionBatch.FinishedGoodsConfirmed)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Confirms the earliest-labelled unconfirmed box of the selected row with no dialog. Boxes
  /// labelled at 08:10 and 08:05 lead to the 08:05 one being confirmed. With no unconfirmed boxes
  /// it does nothing.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanIncrementProductionFirst))]
  private async Task IncrementProductionFirst()
  {
    try
    {
      using (this.SuppressExternalRefresh())
      {
        if (this.SelectedItem == null ||
        this.SelectedItem.ProductionBatch == null ||
        this.SelectedItem.ProductionRunProduct == null ||
        this.SelectedItem.ProductionRunProduct.ProductionRun == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct.ProductionState?.Code != "inProgress")
        {
          return;
        }

        ProductionRunModel productionRun = this.SelectedItem.ProductionRunProduct.ProductionRun;
        if (productionRun.EggGrader == null)
        {
          return;
        }

        // Ascending LabeledAt puts the oldest label first, and that box is the one confirmed.
        List<ProductionRunBoxModel> unconfirmedProductionRunBoxes = this.SelectedItem.ProductionRunBoxes
          .Where(x => !x.IsConfirmed)
          .OrderBy(x => x.LabeledAt)
          .ToList();

        if (unconfirmedProductionRunBoxes.Count == 0)
        {
          return;
        }

        // The local function captures the run and the selected row. It confirms through the grader
        // and then reloads the rows inside the same exclusive section.
        async Task ConfirmBoxAsync(ProductionRunBoxModel productionRunBox)
        {
          await this._productionRunService.ConfirmBoxAsync(
            productionRun.EggGrader.Id!.Value,
            this.SelectedItem.ProductionBatch.BatchCode,
            this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN,
            productionRunBox.BoxCode);

          await this.RefreshItemsAsync();
        }

        ProductionRunBoxModel? first = unconfirmedProductionRunBoxes.FirstOrDefault();
        if (first == null)
        {
          return;
        }

        await this.ExecuteExclusiveAsync(_ => ConfirmBoxAsync(first), CancellationToken.None);
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao incrementar produção");

      this._messageDialogService.Show(
       $"Erro: {ex.Message}",
       "Erro Interno",
       MessageDialogButton.OK,
       MessageDialogIcon.Error);
    }
  }

  private bool CanIncrementProductionFirst()
  {
    if (this.SelectedItem == null)
    {
      return false;
    }

    if (this.SelectedItem?.ProductionBatch == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionBatch.FinishedGoodsConfirmed)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Confirms the finished products of the selected row's whole batch. Unlike the box commands, it
  /// neither enters the exclusive gate nor suppresses event-driven reloads, and it does not reload
  /// the rows itself.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanConfirmProductionBatch))]
  private async Task ConfirmProductionBatch()
  {
    if (this.SelectedItem?.ProductionBatch == null) { return; }
    if (this.SelectedItem.ProductionBatch.FinishedGoodsConfirmed) { return; }
    if (!this.SelectedItem.ProductionBatch.IsAwaitingConfirmation) { return; }

    try
    {
      // The run id comes from the row's product and the batch id from the row's batch. Every row
      // of the same batch therefore confirms the same batch.
      await this._productionRunService.ConfirmBatchFinishedProductsAsync(
        this.SelectedItem.ProductionRunProduct.ProductionRunId!.Value,
        this.SelectedItem.ProductionBatch.Id!.Value);
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao confirmar lote");

      this._messageDialogService.Show(
        $"Erro: {ex.Message}",
        "Erro Interno",
        MessageDialogButton.OK,
        MessageDialogIcon.Error);
    }
  }

  /// <summary>
  /// Requires a batch that is awaiting confirmation and whose finished goods are not yet confirmed.
  /// </summary>
  private bool CanConfirmProductionBatch()
  {
    if (this.SelectedItem?.ProductionBatch == null) { return false; }
    if (this.SelectedItem.ProductionBatch.FinishedGoodsConfirmed) { return false; }
    if (!this.SelectedItem.ProductionBatch.IsAwaitingConfirmation) { return false; }
    return true;
  }

  /// <summary>
  /// Confirms an unconfirmed box without a robot reading and optionally prints its label. The steps
  /// run in this order: print options, a dialog asking whether to print, box choice, confirmation
  /// under the gate, then printing outside the gate.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanConfirmWithoutRobotRead))]
  private async Task ConfirmWithoutRobotRead()
  {
    try
    {
      using (this.SuppressExternalRefresh())
      {
        if (this.SelectedItem?.ProductionRunProduct == null) { return; }
        if (this.SelectedItem?.ProductionBatch == null) { return; }
        // Enabled only while fewer boxes are confirmed than reported. Quantity 8 against
        // ReportedQuantity 10 is allowed, while 10 against 10 is not.
        if (this.SelectedItem.Quantity >= this.SelectedItem.ReportedQuantity) { return; }
        if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress") { return; }

        ProductionRunModel productionRun = this.SelectedItem.ProductionRunProduct.ProductionRun;
        if (productionRun.EggGrader == null) { return; }

        // The print options are resolved, and saved to the terminal if a dialog was needed, before
        // the operator decides whether to print. A cancel here aborts the whole command.
        PrintOptions? printOptions = await this.GetPackagingLabelsPrintOptionsAsync();
        if (printOptions == null) { return; }

        ProductionConfirmWithoutRobotHeadDialog dialog = new();
        bool? result = dialog.ShowDialog();
        if (result != true || dialog.Result == null) { return; }

        // The dialog's boolean result decides whether a label is printed after confirming.
        bool printLabel = dialog.Result.Value;

        List<ProductionRunBoxModel> unconfirmedProductionRunBoxes = this.SelectedItem.ProductionRunBoxes
          .Where(x => !x.IsConfirmed)
          .ToList();
        // This check comes after both dialogs, so with no unconfirmed boxes the operator has
        // already answered them when the command stops.
        if (unconfirmedProductionRunBoxes.Count == 0) { return; }

        async Task ConfirmBoxAsync(ProductionRunBoxModel productionRunBox)
        {
          await this._productionRunService.ConfirmBoxAsync(
            productionRun.EggGrader.Id!.Value,
            this.SelectedItem.ProductionBatch.BatchCode,
            this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN,
            productionRunBox.BoxCode);

          await this.RefreshItemsAsync();
        }

        ProductionRunBoxModel selectedBox;

        // A single unconfirmed box is used directly; two or more require a choice in the search
        // dialog.
        if (unconfirmedProductionRunBoxes.Count == 1)
        {
          selectedBox = unconfirmedProductionRunBoxes.First();
        }
        else
        {
          ProductionRunBoxSearchDialog boxSearchDialog = new(unconfirmedProductionRunBoxes);

          bool? boxResult = boxSearchDialog.ShowDialog();
          if (boxResult == false || boxSearchDialog.Result == null)
          {
            // Operation cancelled
            return;
          }

          // The dialog result is matched back to the list by Id to get the model instance whose
          // BoxCode is used.
          selectedBox = unconfirmedProductionRunBoxes
            .First(x => x.Id == boxSearchDialog.Result.Id);
        }

        await this.ExecuteExclusiveAsync(_ => ConfirmBoxAsync(selectedBox), CancellationToken.None);

        // Printing happens after the exclusive section has finished and after the reload. The
        // label data therefore comes from the re-selected row, and nothing is printed if that row
        // vanished.
        if (printLabel)
        {
          await this.PrintBoxLabel(printOptions, selectedBox.BoxCode);
        }
      }
    }

    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao confirmar sem leitura");

      this._messageDialogService.Show(
        $"Erro: {ex.Message}",
        "Erro Interno",
        MessageDialogButton.OK,
        MessageDialogIcon.Error);
    }
  }

  private bool CanConfirmWithoutRobotRead()
  {
    if (this.SelectedItem?.ProductionRunProduct == null)
    {
      return false;
    }

    if (this.SelectedItem?.ProductionBatch == null)
    {
      return false;
    }

    if (this.SelectedItem.Quantity >= this.SelectedItem.ReportedQuantity)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Registers a manual box for the selected row and always prints its label. The print options
  /// must be available first, otherwise nothing is registered.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanManualConfirm))]
  private async Task ManualConfirm()
  {
    try
    {
      using (this.SuppressExternalRefresh())
      {
        if (this.SelectedItem?.ProductionRunProduct == null)
        {
          return;
        }

        if (this.SelectedItem?.ProductionBatch == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionBatch == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
        {
          return;
        }

        ProductionRunModel productionRun = this.SelectedItem.ProductionRunProduct.ProductionRun;
        if (productionRun.EggGrader == null)
        {
          return;
        }

        PrintOptions? printOptions = await this.GetPackagingLabelsPrintOptionsAsync();
        if (printOptions == null)
        {
          return;
        }

        await this.ExecuteExclusiveAsync(async _ =>
        {
          // The service creates the manual box and returns its code, which is then printed once
          // the rows are reloaded.
          string boxCode = await this._productionRunService.ConfirmBoxManualAsync(
              productionRun.Id!.Value,
              this.SelectedItem.ProductionBatch.Id!.Value,
              this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN);

          await this.RefreshItemsAsync();

          await this.PrintBoxLabel(printOptions, boxCode);
        }, CancellationToken.None);
      }
    }

    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao efetuar registo manual");

      this._messageDialogService.Show(
        $"Erro: {ex.Message}",
        "Erro Interno",
        MessageDialogButton.OK,
        MessageDialogIcon.Error);
    }
  }

  /// <summary>
  /// Enabled for any selected row that has a product and a batch and whose product is "inProgress".
  /// Whether the run has a grader is checked only when the command runs.
  /// </summary>
  private bool CanManualConfirm()
  {
    if (this.SelectedItem?.ProductionRunProduct == null)
    {
      return false;
    }

    if (this.SelectedItem?.ProductionBatch == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionBatch == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Returns the terminal's packaging-label print settings when PrintOptions.IsValid accepts them.
  /// Otherwise it opens a settings dialog prefilled with the current printer and report, saves the
  /// operator's choice and returns it. It returns null on cancel.
  /// </summary>
  private async Task<PrintOptions?> GetPackagingLabelsPrintOptionsAsync()
  {
    // Missing terminal values become an empty string or zero copies, which leaves the validity
    // decision to IsValid.
    PrintOptions printOptions = new(
      PrinterType.System,
      this._terminal?.PackagingLabelPrinter ?? string.Empty,
      null,
      this._terminal?.PackagingLabelReport ?? string.Empty,
      this._terminal?.PackagingLabelNumCopies ?? 0);

    if (printOptions.IsValid())
    {
      return printOptions;
    }

    ReportTypePrintSettingsDialog dialog = new("packaginglabels", printOptions.Printer, printOptions.ReportFileId);
    dialog.ShowDialog();

    // A dialog closed without a true result, or with no options, counts as a cancel.
    if (!(dialog.DialogResult ?? false) || dialog.Result == null)
    {
      return null;
    }

    await this.SavePackagingLabelsPrintOptions(dialog.Result);

    return dialog.Result;
  }

  /// <summary>
  /// Stores the print settings so later calls find them valid and skip the dialog. Invalid options
  /// and a missing terminal change nothing.
  /// </summary>
  private async Task SavePackagingLabelsPrintOptions(PrintOptions printOptions)
  {    
    if (this._terminal == null || !printOptions.IsValid())
    {
      return;
    }

    // Atualiza propriedades do terminal
    this._terminal.PackagingLabelPrinter = printOptions.Printer;
    // The cached terminal is updated first, so this session stops prompting even if the reload
    // below finds no terminal and nothing is persisted.
    this._terminal.PackagingLabelReport = printOptions.ReportFileId;
    this._terminal.PackagingLabelNumCopies = printOptions.NumCopies;

    // The settings are copied onto a freshly loaded terminal with the edit includes and that copy
    // is saved, so the cached terminal with its display includes is never what gets saved.
    Terminal? terminal = await this._terminalService.FindByIdAsync(this._terminal.Id!.Value, TerminalUtil.EditIncludes);
    if (terminal == null)
    {
      return;
    }

    terminal.PackagingLabelPrinter = printOptions.Printer;
    terminal.PackagingLabelReport = printOptions.ReportFileId;
    terminal.PackagingLabelNumCopies = printOptions.NumCopies;

    await this._terminalService.SaveAsync(terminal);
  }

  /// <summary>
  /// Reserves a chosen number of box codes for the selected row ahead of production, and prints one
  /// label per returned code.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanPreprintLabels))]
  private async Task PreprintLabels()
  {
    try
    {
      using (this.SuppressExternalRefresh())
      {
        if (this.SelectedItem == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct == null)
        {
          return;
        }

        ProductionBatchModel? productionBatch = this.SelectedItem.ProductionBatch;
        if (productionBatch == null)
        {
          return;
        }

        if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
        {
          return;
        }

        ProductionRunModel productionRun = this.SelectedItem.ProductionRunProduct.ProductionRun;
        if (productionRun.EggGrader == null)
        {
          return;
        }

        PrintOptions? printOptions = await this.GetPackagingLabelsPrintOptionsAsync();
        if (printOptions == null)
        {
          return;
        }

        // The dialog starts at 1 with a minimum of 1; the check below still rejects a missing or
        // non-positive value.
        NumericInputDialog inputDialog = new(
            title: "Quantidade para pré-impressão",
            labelText: "Quantidade",
            minValue: 1,
            defaultValue: 1);

        bool? inputResult = inputDialog.ShowDialog();
        if (inputResult != true || inputDialog.Result == null || inputDialog.Result <= 0)
        {
          return;
        }

        await this.ExecuteExclusiveAsync(async _ =>
        {
          // The service returns the reserved box codes, and the number of labels printed follows
          // the length of that list.
          List<string> boxCodes = await this._productionRunService.PreprintBoxesAsync(
            productionRun.Id!.Value,
            productionBatch.Id!.Value,
            this.SelectedItem.ProductionRunProduct.ProductPackaging!.GTIN,
            (int)inputDialog.Result.Value);

          await this.RefreshItemsAsync();

          // Labels are printed one after another in the order of the returned list, and all of
          // them are printed before the gate is released.
          foreach (string boxCode in boxCodes)
          {
            await this.PrintBoxLabel(printOptions, boxCode);
          }
        }, CancellationToken.None);
      }
    }
    catch (Exception ex)
    {
      this._logger.LogError(ex, "Erro ao incrementar produção");

      this._messageDialogService.Show(
       $"Erro: {ex.Message}",
       "Erro Interno",
       MessageDialogButton.OK,
       MessageDialogIcon.Error);
    }
  }

  /// <summary>
  /// Builds a packaging label from the selected row's product and batch, plus the given box code,
  /// and sends it to the printer and report in the options. It prints nothing when there is no
  /// selection, product or batch.
  /// </summary>
  private async Task PrintBoxLabel(PrintOptions printOptions, string boxCode)
  {
    if (this.SelectedItem == null)
    {
      return;
    }

    ProductionRunProductModel? productionRunProduct = this.SelectedItem.ProductionRunProduct;
    if (productionRunProduct == null)
    {
      return;
    }

    ProductionBatchModel? productionBatch = this.SelectedItem.ProductionBatch;
    if (productionBatch == null)
    {
      return;
    }

    // The egg quantity per box is the BOM's fresh-egg quantity times the packaging quantity when
    // the product is packaged. A BOM of 12 with packaging of 10 gives 120, and a bulk product
    // keeps 12.
    decimal boxFreshEggQuantity = productionRunProduct.BOM.FreshEggQuantity;

    if (productionRunProduct.ProductPackaging != null)
    {
      boxFreshEggQuantity *= productionRunProduct.ProductPackaging.Quantity;
    }

    // The GTIN falls back from the packaging to the product. BestBeforeDate must be set, because
    // .Value throws otherwise. The operator and document codes are left empty.
    PackagingLabelDto packagingLabelDto = new()
    {
      ProductName = productionRunProduct.Product.Name,
      PackingCenterCode = productionBatch.PackingCenterLocation.PackingCentreCode,
      PackingCenterName = productionBatch.PackingCenterLocation.Name,
      EggGradeCode = productionRunProduct.Product.EggGrade.Name,
      SizesCode = ProductUtil.GetEggSizeCode(productionRunProduct.Product),
      SizesDescription = ProductUtil.GetEggSizeDescription(productionRunProduct.Product),
      PackingDate = productionBatch.ProductionDate.Date,
      BestBeforeDate = productionBatch.BestBeforeDate!.Value.Date,
      LotCode = productionBatch.BatchCode,
      TradeLotCode = productionBatch.TradeLotCode,
      Quantity = boxFreshEggQuantity,
      Gtin = productionRunProduct.ProductPackaging == null ? productionRunProduct.Product.GTIN : productionRunProduct.ProductPackaging.GTIN,
      BoxCode = boxCode,
      GradingOperatorCode = string.Empty,
      PackingOperatorCode = string.Empty,
      ProductionBatchDocumentCode = string.Empty,
      OperatorCode = string.Empty
    };

    await this._documentPrintingService.PrintPackagingLabel(
      packagingLabelDto,
      printOptions.Printer,
      printOptions.ReportFileId,
      printOptions.NumCopies);
  }

  /// <summary>
  /// Requires only a selected row whose product is "inProgress"; the batch, run and grader are
  /// checked when the command runs.
  /// </summary>
  private bool CanPreprintLabels()
  {
    if (this.SelectedItem == null)
    {
      return false;
    }

    if (this.SelectedItem.ProductionRunProduct?.ProductionState?.Code != "inProgress")
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Changes made before initialization are ignored, because InitializeAsync performs the first
  /// load. Later changes reload directly, bypassing RequestItemsRefresh and therefore any
  /// suppression scope.
  /// </summary>
  partial void OnProductionDateChanged(DateTime oldValue, DateTime newValue)
  {
    if (!this.IsInitialized)
    {
      return;
    }

    _ = this.RefreshItemsAsync().LogExceptions(this._logger, nameof(this.RefreshItemsAsync));
  }

  partial void OnSelectedEggProductionSystemChanged(EggProductionSystem? oldValue, EggProductionSystem? newValue)
  {
    if (!this.IsInitialized)
    {
      return;
    }

    _ = this.RefreshItemsAsync().LogExceptions(this._logger, nameof(this.RefreshItemsAsync));
  }
}
