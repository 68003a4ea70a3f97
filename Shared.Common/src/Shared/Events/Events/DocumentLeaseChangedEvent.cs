namespace Shared.Events.Events;

/// <summary>
/// A lease on a document was acquired, renewed, released or has expired.
/// </summary>
public class DocumentLeaseChangedEvent
{
    public DocumentLeaseChangedEvent(Guid documentId)
    {
        DocumentId = documentId;
    }

    public Guid DocumentId { get; }
}
