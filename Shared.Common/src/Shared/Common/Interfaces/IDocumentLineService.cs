using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IDocumentLineService
{
    /// <summary>
    /// The units (handling units) now in the location, each as the document line that put it there, with its product,
    /// unit and the allocations of those units (DestinationHandlingUnit loaded).
    /// </summary>
    Task<List<DocumentLine>> GetAvailableInLocationAsync(Guid locationId);
}
