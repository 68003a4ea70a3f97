// Stand-in for the backend server: document leases.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;

namespace ApiServer.Services;

/// <summary>
/// Time-limited leases, one holder (terminal) per document. The expiry is the shadow property ExpiresAt (UTC); an
/// expired lease counts as free. Taking and giving up a lease send LeaseChanged.
/// </summary>
public class DocumentLeaseService(StandInDbContext db, EntityEvents events)
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Task<List<DocumentLease>> GetActiveAsync()
    {
        return Active().AsNoTracking().ToListAsync();
    }

    public Task<DocumentLease?> FindByDocumentIdAsync(Guid documentId)
    {
        return Active().AsNoTracking().FirstOrDefaultAsync(l => l.DocumentId == documentId);
    }

    /// <summary>Null while another terminal holds an unexpired lease; the holder taking it again extends its lease.</summary>
    public async Task<DocumentLease?> AcquireAsync(Guid documentId, Guid terminalId, TimeSpan duration)
    {
        DocumentLease lease;
        await Gate.WaitAsync();
        try
        {
            var held = await Active().FirstOrDefaultAsync(l => l.DocumentId == documentId);
            if (held != null && held.TerminalId != terminalId)
            {
                return null;
            }
            lease = held ?? db.Add(new DocumentLease { Id = Guid.NewGuid(), DocumentId = documentId, TerminalId = terminalId, SessionId = Guid.NewGuid() }).Entity;
            db.Entry(lease).Property("ExpiresAt").CurrentValue = DateTime.UtcNow + duration;
            await db.SaveChangesAsync();
        }
        finally
        {
            Gate.Release();
        }
        await events.LeaseChangedAsync(documentId);
        return lease;
    }

    /// <summary>Extends the lease from now; null when it was released or has expired.</summary>
    public async Task<DocumentLease?> RenewAsync(DocumentLease lease, TimeSpan duration)
    {
        var stored = await Active().FirstOrDefaultAsync(l => l.Id == lease.Id);
        if (stored == null)
        {
            return null;
        }
        db.Entry(stored).Property("ExpiresAt").CurrentValue = DateTime.UtcNow + duration;
        await db.SaveChangesAsync();
        return stored;
    }

    public async Task ReleaseAsync(DocumentLease lease)
    {
        var stored = await db.Set<DocumentLease>().FirstOrDefaultAsync(l => l.Id == lease.Id);
        if (stored == null)
        {
            return;
        }
        db.Remove(stored);
        await db.SaveChangesAsync();
        await events.LeaseChangedAsync(stored.DocumentId);
    }

    private IQueryable<DocumentLease> Active()
    {
        var now = DateTime.UtcNow;
        return db.Set<DocumentLease>().Where(l => EF.Property<DateTime>(l, "ExpiresAt") > now);
    }
}
