// Stand-in for the backend server: the entity-event messages to every client.
using Microsoft.AspNetCore.SignalR;
using Shared.Events;

namespace ApiServer.Services;

/// <summary>Sends <see cref="EntityEventMessage"/>s to all connected clients.</summary>
public class EntityEvents(IHubContext<ApiHub> hub)
{
    /// <summary>After a write: Changed and EntitiesChanged, and Updated when the entity existed before.</summary>
    public async Task SavedAsync(object entity, Guid id, bool existed)
    {
        var name = entity.GetType().Name;
        await SendAsync(name, id, EntityEventMessage.Changed);
        await SendAsync(name, id, EntityEventMessage.EntitiesChanged);
        if (existed)
        {
            await SendAsync(name, id, EntityEventMessage.Updated);
        }
    }

    /// <summary>A lease on the document was taken or given up.</summary>
    public Task LeaseChangedAsync(Guid documentId)
    {
        return SendAsync("DocumentLease", documentId, EntityEventMessage.LeaseChanged);
    }

    private Task SendAsync(string entityTypeName, Guid id, string kind)
    {
        return hub.Clients.All.SendAsync(EntityEventMessage.Name, entityTypeName, id, kind);
    }
}
