// Stand-in for the backend server: documents.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;

namespace ApiServer.Services;

/// <summary>
/// Stored documents. A new document is numbered per series and type and gets the barcode
/// "{type code}.{series code}.{number}" (e.g. "EX.A.12"), which FindByBarcodeAsync matches ignoring case.
/// </summary>
public class DocumentService(StandInDbContext db, EntityWriter writer)
{
    public async Task<List<Document>> GetAllAsync(string? searchQuery, DocumentFilter? filter, string[]? includes)
    {
        var documents = await Filter(db.Set<Document>().WithIncludes(includes), filter).ToListAsync();
        if (string.IsNullOrWhiteSpace(searchQuery))
        {
            return documents;
        }
        var text = searchQuery.Trim();
        return documents.Where(d => d.Number.ToString().Contains(text)
            || (d.Barcode ?? string.Empty).Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public Task<int> GetCountAsync(DocumentFilter filter)
    {
        return Filter(db.Set<Document>(), filter).CountAsync();
    }

    public Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId)
    {
        return db.Set<Document>().Where(d => d.DocumentTypeId == documentTypeId && d.SeriesId == seriesId)
            .MaxAsync(d => (DateTime?)d.Date);
    }

    public Task<Document?> FindByBarcodeAsync(string barcode)
    {
        var text = barcode.Trim().ToUpperInvariant();
        return db.Set<Document>().WithIncludes(["DocumentType", "DocumentStatus", "Series"])
            .FirstOrDefaultAsync(d => d.Barcode != null && d.Barcode.ToUpper() == text);
    }

    public async Task<Guid> SaveDocumentAsync(Document document)
    {
        await new HandlingUnitNumbering(db).NumberNewAsync(document);
        await new InternalMovementService(db).AllocateAsync(document);
        return await writer.SaveAsync(document, async (stored, d) =>
        {
            if (stored != null)
            {
                d.Number = stored.Number;
                d.CreatedAt = stored.CreatedAt;
            }
            else
            {
                var last = await db.Set<Document>().Where(x => x.SeriesId == d.SeriesId && x.DocumentTypeId == d.DocumentTypeId)
                    .MaxAsync(x => (int?)x.Number);
                d.Number = (last ?? 0) + 1;
                d.CreatedAt = DateTime.Now;
            }
            var typeCode = await db.Set<DocumentType>().Where(t => t.Id == d.DocumentTypeId).Select(t => t.Code).FirstOrDefaultAsync();
            var seriesCode = await db.Set<Series>().Where(s => s.Id == d.SeriesId).Select(s => s.Code).FirstOrDefaultAsync();
            d.Barcode = $"{typeCode}.{seriesCode}.{d.Number}";
        });
    }

    /// <summary>
    /// Per line of the given documents: the summed quantity of the finished EX and RM lines whose
    /// OriginDocumentLineId is that line (shipped against an order, received against a delivery note).
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetFulfilledQuantitiesAsync(List<Guid> documentIds)
    {
        var lineIds = await db.Set<Document>().Where(d => documentIds.Contains(d.Id!.Value))
            .SelectMany(d => d.DocumentLines).Select(l => l.Id!.Value).ToListAsync();
        var shipped = await ShippedLinesAsync(lineIds);
        return lineIds.ToDictionary(id => id, id => shipped.Where(l => l.OriginDocumentLineId == id).Sum(l => l.Quantity));
    }

    /// <summary>
    /// What confirmed customer orders (EC) promised for <paramref name="referenceDate"/> or later still wait for:
    /// each order line less its finished EX lines. The promised date is the order's DispatchDate, else its Date.
    /// </summary>
    public async Task<List<OutstandingOrderDemandEntry>> GetOutstandingOrderDemandAsync(DateTime referenceDate)
    {
        var orders = await Filter(db.Set<Document>().WithIncludes(["Customer", "DocumentLines.Product", "DocumentLines.UOM"]),
            new DocumentFilter { DocumentTypeId = DocumentType.ECId, DocumentStatusIds = [DocumentStatus.ConfirmedId], MinPromisedDeliveryDate = referenceDate })
            .ToListAsync();
        var shipped = await ShippedLinesAsync(orders.SelectMany(o => o.DocumentLines).Select(l => l.Id!.Value).ToList());
        return orders.SelectMany(o => o.DocumentLines.Select(l => new OutstandingOrderDemandEntry
        {
            Product = l.Product!,
            Uom = l.UOM!,
            Customer = o.Customer,
            PromisedDeliveryDate = o.DispatchDate ?? o.Date,
            TotalQuantity = l.Quantity - shipped.Where(s => s.OriginDocumentLineId == l.Id).Sum(s => s.Quantity),
        })).Where(e => e.TotalQuantity > 0).ToList();
    }

    private Task<List<DocumentLine>> ShippedLinesAsync(List<Guid> orderLineIds)
    {
        return db.Set<Document>().Where(d => (d.DocumentTypeId == DocumentType.EXId || d.DocumentTypeId == DocumentType.RMId)
                && d.DocumentStatusId == DocumentStatus.FinishedId)
            .SelectMany(d => d.DocumentLines)
            .Where(l => l.OriginDocumentLineId != null && orderLineIds.Contains(l.OriginDocumentLineId.Value))
            .AsNoTracking().ToListAsync();
    }

    private static IQueryable<Document> Filter(IQueryable<Document> query, DocumentFilter? filter)
    {
        if (filter == null)
        {
            return query;
        }
        if (filter.DocumentTypeId != null)
        {
            query = query.Where(d => d.DocumentTypeId == filter.DocumentTypeId);
        }
        if (filter.DocumentStatusIds is { Count: > 0 } statusIds)
        {
            query = query.Where(d => d.DocumentStatusId != null && statusIds.Contains(d.DocumentStatusId.Value));
        }
        if (filter.ExcludedDocumentStatusIds is { Count: > 0 } excludedIds)
        {
            query = query.Where(d => d.DocumentStatusId == null || !excludedIds.Contains(d.DocumentStatusId.Value));
        }
        if (filter.CustomerId != null)
        {
            query = query.Where(d => d.CustomerId == filter.CustomerId);
        }
        if (filter.SupplierId != null)
        {
            query = query.Where(d => d.SupplierId == filter.SupplierId);
        }
        if (filter.Date is DateTime date)
        {
            query = query.Where(d => d.Date.Date == date.Date);
        }
        if (filter.MaxDate is DateTime maxDate)
        {
            query = query.Where(d => d.Date.Date <= maxDate.Date);
        }
        if (filter.MinPromisedDeliveryDate is DateTime minDate)
        {
            query = query.Where(d => (d.DispatchDate ?? d.Date).Date >= minDate.Date);
        }
        return query;
    }
}
