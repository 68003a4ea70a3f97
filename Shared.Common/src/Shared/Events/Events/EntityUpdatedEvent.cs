namespace Shared.Events.Events;

/// <summary>
/// An existing entity of type <typeparamref name="TEntity"/> was updated on the server.
/// </summary>
public class EntityUpdatedEvent<TEntity, TKey>
{
    public EntityUpdatedEvent(TKey entityId)
    {
        EntityId = entityId;
    }

    public TKey EntityId { get; }
}
