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
/// The replenishments screen: the replenishment list of the current run of the terminal's egg grader, view only.
/// A packaging the pass promotes is not stored here (the production screen stores it); the list is computed again
/// from the promoted packaging.
/// </summary>
public partial class ProductionReplenishmentsViewModel : ProductionRunViewModel
{
    public ProductionReplenishmentsViewModel(
        IEggGraderService eggGraderService,
        IEggProductionSystemService eggProductionSystemService,
        IInventoryService inventoryService,
        ILogger<ProductionReplenishmentsViewModel> logger,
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
            productionStateService, toastManager, entityEventStore, terminalService, sessionManager)
    {
        IsViewMode = true;
    }

    /// <summary>Nothing is stored here, so promoted products are not kept.</summary>
    protected override void OnProductionRunProductPropertyChanged(ProductionRunProductModel productionRunProductModel, PropertyChangedEventArgs e)
    {
    }

    protected override Task OnReplenishmentsPromotedPackagingAsync() => RefreshReplenishments();
}
