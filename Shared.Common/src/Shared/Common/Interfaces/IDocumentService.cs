using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;

namespace Shared.Common.Interfaces;

public interface IDocumentService
{
    Task<List<Document>> GetAllAsync(string? searchQuery = null, DocumentFilter? filter = null, string[]? includes = null, bool track = true);

    Task<int> GetCountAsync(DocumentFilter filter);

    Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId);

    Task<Document?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<Document?> FindByBarcodeAsync(string barcode);

    Task<Guid> SaveDocumentAsync(Document document);

    /// <summary>Sets the document's status (receiving a GT in transit finishes it).</summary>
    Task SetDocumentStatusAsync(Guid documentId, Guid documentStatusId);

    /// <summary>Stores documents made by another system as they are (number, barcode, status), with the lots and pallets they bring.</summary>
    Task SyncManyAsync(List<Document> documents);

    /// <summary>Fulfilled quantity per document line id of the given documents.</summary>
    Task<Dictionary<Guid, decimal>> GetFulfilledQuantitiesAsync(List<Guid> documentIds);

    Task<List<OutstandingOrderDemandEntry>> GetOutstandingOrderDemandAsync(DateTime referenceDate);
}
