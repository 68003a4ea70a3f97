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
/// Label reprint dialog: lists the documents of one type received into the chosen warehouse, newest
/// first, and prints the pallet labels of the selected one again (one copy each) with the given
/// printer and report.
/// </summary>
public partial class ReprintLabelsViewModel : ViewModelBase
{
    private readonly IDocumentService _documentService;
    private readonly DocumentPrintingService _documentPrintingService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly DocumentType _documentType;
    private readonly string _printer;
    private readonly string _reportFileId;
    private Location? _selectedWarehouse;
    private Document? _selectedDocument;

    public ReprintLabelsViewModel(DocumentType documentType, string printer, string reportFileId, List<Location> warehouses, Location? selectedWarehouse)
    {
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentPrintingService = ServiceLocator.GetRequiredService<DocumentPrintingService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _documentType = documentType;
        _printer = printer;
        _reportFileId = reportFileId;
        Warehouses = warehouses;
        _selectedWarehouse = selectedWarehouse;
    }

    public List<Location> Warehouses { get; }

    public ObservableCollection<Document> Documents { get; } = [];

    public Location? SelectedWarehouse
    {
        get => _selectedWarehouse;
        set
        {
            if (SetProperty(ref _selectedWarehouse, value))
            {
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
        var locationId = SelectedWarehouse?.Id;
        var documents = locationId == null
            ? []
            : (await _documentService.GetAllAsync(null, new DocumentFilter { DocumentTypeId = _documentType.Id }))
                .Where(d => d.DestinationLocationId == locationId)
                .OrderByDescending(d => d.Date).ThenByDescending(d => d.Number)
                .ToList();

        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            Documents.Clear();
            foreach (var document in documents)
            {
                Documents.Add(document);
            }
            SelectedDocument = null;
        });
    }

    private bool CanReprint() => SelectedDocument?.Id != null;

    [RelayCommand(CanExecute = nameof(CanReprint))]
    private async Task Reprint()
    {
        IsBusy = true;
        try
        {
            await _documentPrintingService.PrintPalletLabels(SelectedDocument!.Id!.Value, _printer, _reportFileId, 1);
        }
        catch (Exception exception)
        {
            _messageDialogService.ShowError(exception.Message, "Erro impressão");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
