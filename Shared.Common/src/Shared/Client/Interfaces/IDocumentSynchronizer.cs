namespace Shared.Client.Interfaces;

/// <summary>
/// Sends a saved document on to the systems that must receive it.
/// </summary>
public interface IDocumentSynchronizer
{
    /// <summary>True when the document was synchronised.</summary>
    Task<bool> TrySyncDocument(Guid documentId);
}
