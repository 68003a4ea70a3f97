using Shared.Client.Interfaces;
using Shared.Common.Dtos;

namespace Shared.Client.Services;

/// <summary>
/// Sends print jobs to the print server through the hub (methods <c>PrintServer_*</c>). Each call
/// completes when the server has accepted the job and throws when it refuses it.
/// </summary>
public class DocumentPrintingService
{
    private readonly IApiClient _apiClient;

    public DocumentPrintingService(IApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Prints the pallet labels of the document: those of the given handling-unit identifiers, or,
    /// when <paramref name="handlingUnitIdentifiers"/> is null, one for every pallet of the document.
    /// </summary>
    public Task PrintPalletLabels(Guid documentId, string printer, string reportFileId, int numCopies, List<string>? handlingUnitIdentifiers = null)
    {
        return _apiClient.InvokeAsync("PrintServer_PrintPalletLabelsAsync", [documentId, printer, reportFileId, numCopies, handlingUnitIdentifiers]);
    }

    /// <summary>
    /// Prints the document with the given report; <paramref name="unsynced"/> tells the server that
    /// the document could not be confirmed as synchronised.
    /// </summary>
    public Task PrintDocument(Guid documentId, string printer, string reportFileId, int numCopies, bool unsynced)
    {
        return _apiClient.InvokeAsync("PrintServer_PrintDocumentAsync", [documentId, printer, reportFileId, numCopies, unsynced]);
    }

    /// <summary>Prints a packaging (box) label filled from <paramref name="packagingLabel"/>.</summary>
    public Task PrintPackagingLabel(PackagingLabelDto packagingLabel, string printer, string reportFileId, int numCopies)
    {
        return _apiClient.InvokeAsync("PrintServer_PrintPackagingLabelAsync", [packagingLabel, printer, reportFileId, numCopies]);
    }
}
