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

    /// <summary>Fulfilled quantity per document line id of the given documents.</summary>
    Task<Dictionary<Guid, decimal>> GetFulfilledQuantitiesAsync(List<Guid> documentIds);

    Task<List<OutstandingOrderDemandEntry>> GetOutstandingOrderDemandAsync(DateTime referenceDate);
}
