/*
 * Runs the production screen for the current run of the egg grader set on the session's terminal.
 * Initialization resolves the session's terminal, then its egg grader, then loads that grader's
 * current run. When a product's NextProductPackaging changes to null, the product is recorded as
 * promoted in a set. After the replenishment pass reports a promotion, every recorded product is
 * written through the run service with external refresh suppressed, and then the run is reloaded
 * once. The set is shared between the property-change handler and the promotion handler.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Services;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The production screen: the current run of the terminal's egg grader. A packaging promoted by the
/// replenishment pass is stored and the run reloaded.
/// </summary>
public partial class ProductionRunViewModel : ProductionRunViewModelBase
{
    private readonly ITerminalService _terminalService;
    private readonly SessionManager _sessionManager;

    /// <summary>Products whose next packaging was promoted in memory and is not stored yet.</summary>
    private readonly HashSet<ProductionRunProductModel> _promotedProducts = [];

    public ProductionRunViewModel(
        IEggGraderService eggGraderService,
        IEggProductionSystemService eggProductionSystemService,
        IInventoryService inventoryService,
        ILogger<ProductionRunViewModel> logger,
        ILocationService locationService,
        IMessageDialogService messageDialogService,
        ProductionReplenishmentService productionReplenishmentService,
        IProductionRunService productionRunService,
        IProductionRunStatusService productionRunStatusService,
        IProductionRunSupplyStatusService productionRunSupplyStatusService,
        IProductionStateService productionStateService,
        IToastManager toastManager,
        IEntityEventStore entityEventStore,
        ITerminalService terminalService,
        SessionManager sessionManager)
        : base(eggGraderService, eggProductionSystemService, inventoryService, logger, locationService, messageDialogService,
            productionReplenishmentService, productionRunService, productionRunStatusService, productionRunSupplyStatusService,
            productionStateService, toastManager, entityEventStore)
    {
        _terminalService = terminalService;
        _sessionManager = sessionManager;
    }

    protected override async Task InitializeCoreAsync()
    {
        // Fails before any service call when the session has no terminal.
        if (_sessionManager.TerminalId == null)
        {
            throw new InvalidOperationException("Sessão sem terminal");
        }

        // The EggGrader include is what fills terminal.EggGrader for the check below.
        var terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value, ["EggGrader"])
            ?? throw new Exception("Terminal não encontrado");
        var eggGrader = terminal.EggGrader
            ?? throw new Exception("Terminal sem classificadora definida");

        // Relies on a stored egg grader having an Id.
        await LoadCurrentRunForEggGraderAsync(eggGrader.Id!.Value);
    }

    /// <summary>The promotion clears NextProductPackaging on the UI thread; the product is kept until it is stored.</summary>
    protected override void OnProductionRunProductPropertyChanged(ProductionRunProductModel productionRunProductModel, PropertyChangedEventArgs e)
    {
        // Only a change of NextProductPackaging to null counts. Since the set is a HashSet, a
        // product promoted twice before storing is written once, with its latest packaging values.
        if (e.PropertyName == nameof(ProductionRunProductModel.NextProductPackaging) && productionRunProductModel.NextProductPackaging == null)
        {
            _promotedProducts.Add(productionRunProductModel);
        }
    }

    protected override async Task OnReplenishmentsPromotedPackagingAsync()
    {
        // The set is copied and cleared before the awaits, so products recorded while the updates
        // run go into the next pass instead of changing the set during enumeration.
        var promotedProducts = _promotedProducts.ToList();
        _promotedProducts.Clear();

        using (SuppressExternalRefresh())
        {
            foreach (var product in promotedProducts)
            {
                // Stores the product's current packaging with its next one, which is null after a
                // promotion.
                await _productionRunService.UpdateProductAsync(product.Id!.Value, product.ProductPackaging?.Id, product.NextProductPackaging?.Id);
            }
        }

        // The reload runs after the suppression scope has ended, so the run is refreshed once for
        // the whole batch.
        await RefreshProductionRunAsync();
    }
}
