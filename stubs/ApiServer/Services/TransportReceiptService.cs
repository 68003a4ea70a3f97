// Stand-in for the backend server: receiving transport documents and integrating documents made elsewhere.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;

namespace ApiServer.Services;

/// <summary>
/// A GT in transit is received by setting its status (its stock then counts at its destination, see
/// InventoryService); a document of another system is stored as it comes, with its number and barcode.
/// </summary>
public class TransportReceiptService(StandInDbContext db, EntityWriter writer, EntityEvents events)
{
    public async Task SetDocumentStatusAsync(Guid documentId, Guid documentStatusId)
    {
        var document = await db.Set<Document>().FirstOrDefaultAsync(d => d.Id == documentId)
            ?? throw new InvalidOperationException($"Documento {documentId} não existe");
        document.DocumentStatusId = documentStatusId;
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        await events.SavedAsync(document, documentId, true);
    }

    public async Task SyncManyAsync(List<Document> documents)
    {
        foreach (var document in documents)
        {
            await writer.SaveAsync(document);
        }
    }
}
