/*
 * Lists document types by optional search text, an untyped filter, includes and tracking.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDocumentTypeService
{
    Task<List<DocumentType>> GetAllAsync(string? searchQuery = null, object? filter = null, string[]? includes = null, bool track = true);
}
