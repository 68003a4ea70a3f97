namespace Shared.Events;

/// <summary>
/// The hub message through which the server reports entity events to every client:
/// <c>EntityEvent(string entityTypeName, Guid entityId, string kind)</c>. entityTypeName is the class
/// name of the entity in Shared.Common.Entities; kind is one of the constants below.
/// </summary>
public static class EntityEventMessage
{
    /// <summary>Name of the client method the server invokes.</summary>
    public const string Name = "EntityEvent";

    /// <summary>Published as EntityChangedEvent&lt;TEntity, Guid&gt;(entityId).</summary>
    public const string Changed = "Changed";

    /// <summary>Published as EntityUpdatedEvent&lt;TEntity, Guid&gt;(entityId).</summary>
    public const string Updated = "Updated";

    /// <summary>Published as EntitiesChangedEvent&lt;TEntity, Guid&gt;([entityId]).</summary>
    public const string EntitiesChanged = "EntitiesChanged";

    /// <summary>Published as DocumentLeaseChangedEvent(entityId); entityId is the leased document's id.</summary>
    public const string LeaseChanged = "LeaseChanged";
}
