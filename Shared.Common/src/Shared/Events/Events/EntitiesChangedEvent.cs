namespace Shared.Events.Events;

/// <summary>
/// One or more entities of type <typeparamref name="TEntity"/> were written on the server, so lists of
/// that type should be reloaded.
/// </summary>
public class EntitiesChangedEvent<TEntity, TKey>
{
    public EntitiesChangedEvent(IReadOnlyList<TKey> entityIds)
    {
        EntityIds = entityIds;
    }

    public IReadOnlyList<TKey> EntityIds { get; }
}
