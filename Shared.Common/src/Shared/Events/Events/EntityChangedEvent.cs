namespace Shared.Events.Events;

/// <summary>
/// An entity of type <typeparamref name="TEntity"/> was written (created, updated or deleted) on the server.
/// </summary>
public class EntityChangedEvent<TEntity, TKey>
{
    public EntityChangedEvent(TKey entityId)
    {
        EntityId = entityId;
    }

    public TKey EntityId { get; }
}
