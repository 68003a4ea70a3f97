/*
 * Reads the mappings between document types and document statuses, either every mapping or those
 * of one document type, with optional includes.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDocumentTypeDocumentStatusMappingService
{
    Task<List<DocumentTypeDocumentStatusMapping>> GetAllAsync(string[]? includes = null, bool track = true);

    Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null);
}
