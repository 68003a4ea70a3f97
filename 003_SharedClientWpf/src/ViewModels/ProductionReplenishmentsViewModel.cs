using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Common.Interfaces;
using Shared.Common.Services;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The replenishments screen: the replenishment list of the current run of the terminal's egg grader, view only.
/// A packaging the pass promotes is not stored here (the production screen stores it); the list is computed again
/// from the promoted packaging.
/// </summary>
public partial class ProductionReplenishmentsViewModel : ProductionRunViewModelBase
{
    private readonly ITerminalService _terminalService;
    private readonly SessionManager _sessionManager;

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
            productionStateService, toastManager, entityEventStore)
    {
        _terminalService = terminalService;
        _sessionManager = sessionManager;
        IsViewMode = true;
    }

    protected override async Task InitializeCoreAsync()
    {
        if (_sessionManager.TerminalId == null)
        {
            throw new InvalidOperationException("Sessão sem terminal");
        }

        var terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value, ["EggGrader"])
            ?? throw new Exception("Terminal não encontrado");
        var eggGrader = terminal.EggGrader
            ?? throw new Exception("Terminal sem classificadora definida");

        await LoadCurrentRunForEggGraderAsync(eggGrader.Id!.Value);
    }

    protected override Task OnReplenishmentsPromotedPackagingAsync() => RefreshReplenishments();
}
