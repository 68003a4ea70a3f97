using System;
using System.Reactive.Disposables;
using Microsoft.Extensions.Logging;
using Shared.Client.ViewModels;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Services;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// Partial class containing EntityEventStore handler registrations.
/// </summary>
public abstract partial class ProductionRunViewModelBase
{
    /// <summary>
    /// Registers entity event handlers with EntityEventStore.
    /// Called from the constructor to set up reactive data flow.
    /// </summary>
    protected virtual void RegisterEntityEventHandlers()
    {
        // Handle EggGrader updates - refresh egg grader data for current production run
        _disposables.Add(_entityEventStore.RegisterHandler<EntityUpdatedEvent<EggGrader, Guid>>(evt =>
        {
            // Events for other graders are ignored. A model with no grader has a null id, so that
            // only matches an event whose EntityId is also null.
            if (ProductionRunModel == null || ProductionRunModel.EggGrader?.Id != evt.EntityId) return;
            RefreshEggGraderAsync().LogExceptions(_logger, nameof(RefreshEggGraderAsync));
        }));

        // Handle document DB write confirmation - backend has persisted, safe to reload from server.
        // Using last-write-wins semantics: ignore rapid successive changes, only refresh after quiet period.
        // This ensures Replenishments reflect the confirmed database state.
        _disposables.Add(_entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt =>
        {
            // Not filtered by entity id: any document change may affect the requirements, so every
            // one goes through the debouncer instead of reloading directly.
            RefreshReplenishmentsDebounced().LogExceptions(_logger, nameof(RefreshReplenishmentsDebounced));
        }));

        // Handle ProductionRun updates for current production run
        _disposables.Add(_entityEventStore.RegisterHandler<EntityUpdatedEvent<ProductionRun, Guid>>(evt =>
        {
            // Routed through RequestProductionRunRefresh, not called directly, so an update
            // arriving during an active reload is only marked pending.
            if (ProductionRunModel == null || evt.EntityId != ProductionRunModel.Id) return;
            RequestProductionRunRefresh();
        }));
    }
}
