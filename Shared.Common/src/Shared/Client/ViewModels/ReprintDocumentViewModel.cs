/*
 * Takes the document type, printer, report and locations from the caller and its services from the
 * service locator. The base class's InitializeAsync loads the list for the starting location, and
 * every later location change reloads it. Selecting a document enables the Reprint command, which
 * runs the virtual PrintAsync. ReprintLabelsViewModel reuses this flow, overriding PrintAsync and
 * reading the protected printing fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Services;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.ViewModels;

/// <summary>
/// Reprint dialog: lists the documents of one type delivered to the chosen location, newest first,
/// and prints the selected one again (one copy) with the given printer and report.
/// </summary>
public partial class ReprintDocumentViewModel : ViewModelBase
{
    private readonly IDocumentService _documentService;
    /// <summary>
    /// Protected so the labels subclass can print pallet labels with the same service, printer and
    /// report.
    /// </summary>
    protected readonly DocumentPrintingService _documentPrintingService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly DocumentType _documentType;
    protected readonly string _printer;
    protected readonly string _reportFileId;
    /// <summary>
    /// Assigned straight from the constructor without SetProperty, so no refresh starts before
    /// InitializeAsync.
    /// </summary>
    private Location? _selectedLocation;
    private Document? _selectedDocument;

    public ReprintDocumentViewModel(DocumentType documentType, string printer, string reportFileId, List<Location> locations, Location? selectedLocation)
    {
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentPrintingService = ServiceLocator.GetRequiredService<DocumentPrintingService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _documentType = documentType;
        _printer = printer;
        _reportFileId = reportFileId;
        Locations = locations;
        _selectedLocation = selectedLocation;
    }

    public List<Location> Locations { get; }

    public ObservableCollection<Document> Documents { get; } = [];

    public Location? SelectedLocation
    {
        get => _selectedLocation;
        set
        {
            if (SetProperty(ref _selectedLocation, value))
            {
                // The refresh is not awaited, so the setter returns before the list changes.
                _ = RefreshDocumentsAsync();
            }
        }
    }

    public Document? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            if (SetProperty(ref _selectedDocument, value))
            {
                // Re-evaluates CanReprint so the command's enabled state follows the selection.
                ReprintCommand.NotifyCanExecuteChanged();
            }
        }
    }

    protected override Task InitializeAsync()
    {
        return RefreshDocumentsAsync();
    }

    private async Task RefreshDocumentsAsync()
    {
        var locationId = SelectedLocation?.Id;
        // No location gives an empty list. Otherwise the type is filtered by the service and the
        // location here, and two documents with the same date are ordered by the higher Number
        // first.
        var documents = locationId == null
            ? []
            : (await _documentService.GetAllAsync(null, new DocumentFilter { DocumentTypeId = _documentType.Id }))
                .Where(d => d.DestinationLocationId == locationId)
                .OrderByDescending(d => d.Date).ThenByDescending(d => d.Number)
                .ToList();

        // The bound collection is replaced in one step on the UI thread.
        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            Documents.Clear();
            foreach (var document in documents)
            {
                Documents.Add(document);
            }
            // Clearing the selection disables Reprint until a document from the new list is
            // chosen. In the labels subclass it also empties the pallet list.
            SelectedDocument = null;
        });
    }

    /// <summary>Prints the document again, one copy.</summary>
    protected virtual Task PrintAsync(Guid documentId)
    {
        return _documentPrintingService.PrintDocument(documentId, _printer, _reportFileId, 1, false);
    }

    /// <summary>
    /// A document without an Id cannot be sent to the print server.
    /// </summary>
    private bool CanReprint() => SelectedDocument?.Id != null;

    [RelayCommand(CanExecute = nameof(CanReprint))]
    private async Task Reprint()
    {
        IsBusy = true;
        try
        {
            // The command only runs while CanReprint holds, which is why the selection and its Id
            // are taken as present.
            await PrintAsync(SelectedDocument!.Id!.Value);
        }
        catch (Exception exception)
        {
            // Print failures are shown to the user instead of being rethrown from the command.
            _messageDialogService.ShowError(exception.Message, "Erro impressão");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
