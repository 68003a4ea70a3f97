using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Common.Interfaces;

namespace Shared.Client.Services;

/// <summary>
/// <see cref="IDocumentSynchronizer"/> for a client that saves every document on the server: a document
/// is synchronised when the server holds it.
/// </summary>
public class DocumentSynchronizer : IDocumentSynchronizer
{
    private readonly IDocumentService _documentService;
    private readonly ILogger<DocumentSynchronizer>? _logger;

    public DocumentSynchronizer(IDocumentService documentService, ILogger<DocumentSynchronizer>? logger = null)
    {
        _documentService = documentService;
        _logger = logger;
    }

    /// <summary>True when the server holds the document; false when it does not or cannot be reached.</summary>
    public async Task<bool> TrySyncDocument(Guid documentId)
    {
        try
        {
            return await _documentService.FindByIdAsync(documentId) != null;
        }
        catch (Exception exception)
        {
            // Callers go on after a failed sync, so it is reported through the result.
            _logger?.LogWarning(exception, "Document {DocumentId} could not be confirmed on the server", documentId);
            return false;
        }
    }
}
