using Shared.Common.Entities;

namespace Shared.Client.Interfaces;

/// <summary>
/// Time-limited leases that let one terminal at a time edit a document (hub area "DocumentLease").
/// </summary>
public interface IDocumentLeaseStore
{
    /// <summary>The leases that have not expired or been released.</summary>
    Task<List<DocumentLease>> GetActiveAsync();

    /// <summary>The active lease on the document, or null when it is free.</summary>
    Task<DocumentLease?> FindByDocumentIdAsync(Guid documentId);

    /// <summary>Takes a lease on the document for this terminal, lasting <paramref name="duration"/>.</summary>
    Task<DocumentLease?> AcquireAsync(Guid documentId, Guid terminalId, TimeSpan duration);

    /// <summary>Extends the lease by <paramref name="duration"/> from now.</summary>
    Task<DocumentLease?> RenewAsync(DocumentLease lease, TimeSpan duration);

    /// <summary>Gives the lease up so other terminals can edit the document.</summary>
    Task ReleaseAsync(DocumentLease lease);
}
