/*
 * Runs a screen for documents of type RM: three counters, a list of open RM documents and a list
 * of non-open ones, each narrowed by its own search text. InitializeAsync loads the terminal and
 * then the data. After that, reloads come from search-text changes, from document and lease change
 * events, and from the commands, which open the RM detail dialog and reload both lists once it
 * returns. Scanned text enters through HandleTextInputAsync, where a flag lets one barcode run at
 * a time. Per-list version counters drop results from older overlapping refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Interfaces;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Filters;
using Shared.Client.Managers;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Interfaces;

namespace Shared.Client.Wpf.ViewModels;
public partial class SupplierReceiptViewModel : ViewModelBase, ITextInputHandler
{
    private readonly IDocumentService _documentService;
    private readonly IDocumentLeaseStore _documentLeaseStore;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly ILocationService _locationService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly ISeriesService _seriesService;
    private readonly ICustomerService _customerService;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly IUOMService _uomService;
    private readonly IEntityEventStore _entityEventStore;
    private readonly SessionManager _sessionManager;
    /// <summary>
    /// Set by RefreshTerminal from the session's terminal id; _terminalBuilding ends up as the
    /// parent of the terminal's location when that location has one.
    /// </summary>
    private Terminal? _terminal;
    private Location _terminalBuilding;
    private Series _terminalSeries;

    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked.Exchange, so two barcode reads arriving
    /// together cannot both pass the gate.
    /// </summary>
    private int _isProcessingBarcode;
    /// <summary>
    /// Each list refresh takes the next number here and, after its awaits, goes on only if the
    /// number is still current. For example, typing "A" then "AB" starts refreshes 1 and 2; if 1
    /// returns last, the counter reads 2 and its results are dropped.
    /// </summary>
    private int _openDocumentsVersion;
    private int _previousDocumentsVersion;

    public SupplierReceiptViewModel(
        IDocumentService documentService,
        IDocumentLeaseStore documentLeaseStore,
        IDocumentTypeService documentTypeService,
        IEntityEventStore entityEventStore,
        ILocationService locationService,
        IMessageDialogService messageDialogService,
        IProductService productService,
        ISeriesService seriesService,
        SessionManager sessionManager,
        ICustomerService customerService,
        ITerminalService terminalService,
        IToastManager toastManager,
        IUOMService uomService)
    {
        _documentService = documentService;
        _documentLeaseStore = documentLeaseStore;
        _documentTypeService = documentTypeService;
        _entityEventStore = entityEventStore;
        _locationService = locationService;
        _messageDialogService = messageDialogService;
        _seriesService = seriesService;
        _sessionManager = sessionManager;
        _customerService = customerService;
        _toastManager = toastManager;
        _terminalService = terminalService;
        _uomService = uomService;

        // Registar para atualizar quando entidades mudam noutro ViewModels
        RegisterDisposable(_entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(OnDocumentChanged));
        // Lease changes only alter the lock flag shown on open documents, so their handler reloads
        // just that list.
        RegisterDisposable(_entityEventStore.RegisterHandler<DocumentLeaseChangedEvent>(OnDocumentLeaseChanged));
    }

    /// <summary>
    /// Terminal and data load one after the other inside a single try, so a terminal failure skips
    /// the data load and shows its message instead.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        try
        {
            await RefreshTerminal();
            await RefreshData();
        }
        catch (Exception ex)
        {
            _messageDialogService.Show(ex.Message, "Erro - SupplierReceiptViewModel.LoadDataAsync");
        }
    }

    #region Refresh Methods

    /// <summary>
    /// Throws if the session has no terminal id or the terminal has no SeriesId or LocationId,
    /// because .Value is read on each nullable id.
    /// </summary>
    protected async Task RefreshTerminal()
    {
        // Recarregar Terminal, Building e Series a partir da base de dados
        _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);

        _terminalSeries = await _seriesService.FindByIdAsync(_terminal!.SeriesId!.Value);

        _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);

        // Climbs one level only: a location with a parent is replaced by that parent, and the
        // parent's own parent is not followed.
        if (_terminalBuilding.ParentId != null)
        {
            _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId!.Value);
        }

    }

    protected async Task RefreshData()
    {
        await RefreshStats();

        await RefreshDocuments();
    }

    /// <summary>
    /// The three queries run in sequence. Open RM documents are counted up to and including today,
    /// so older open ones count too; closed or finished RM documents only for today; confirmed RF
    /// documents with no date limit.
    /// </summary>
    protected async Task RefreshStats()
    {
        var docRMOpenFilter = new DocumentFilter
        {
            DocumentTypeId = DocumentType.RMId,
            DocumentStatusIds = [DocumentStatus.OpenId],
            MaxDate = DateTime.Today
        };

        OpenCount = await _documentService.GetCountAsync(docRMOpenFilter);

        var docRMClosedFilter = new DocumentFilter
        {
            DocumentTypeId = DocumentType.RMId,
            DocumentStatusIds = [DocumentStatus.ClosedId, DocumentStatus.FinishedId],
            Date = DateTime.Today
        };

        ClosedCount = await _documentService.GetCountAsync(docRMClosedFilter);

        var docRFOpenFilter = new DocumentFilter
        {
            DocumentTypeId = DocumentType.RFId,
            DocumentStatusIds = [DocumentStatus.ConfirmedId]
        };

        OpenRFCount = await _documentService.GetCountAsync(docRFOpenFilter);
    }

    protected async Task RefreshDocuments()
    {
        // The two list reloads run concurrently, and the returned task faults if either one fails.
        await Task.WhenAll(RefreshOpenDocuments(), RefreshPreviousDocuments());
    }

    private async Task RefreshOpenDocuments()
    {
        var version = Interlocked.Increment(ref _openDocumentsVersion);
        var filter = new DocumentFilter
        {
            DocumentTypeId = DocumentType.RMId,
            DocumentStatusIds = [DocumentStatus.OpenId]
        };

        var documents = await _documentService.GetAllAsync(
            searchQuery: OpenSearchQuery,
            filter: filter,
            includes: DocumentUtil.DocumentRMIncludes,
            track: false
        );

        // Ordernar por número desc
        documents = documents
            .OrderByDescending(d => d.Number)
            .ToList();

        var documentLeases = await _documentLeaseStore.GetActiveAsync();
        // Checked only after both the document query and the lease query, so a stale run never
        // touches the collection.
        if (version != _openDocumentsVersion) return;

        // The rebuild of the bound collection and the selection change are posted to the UI
        // thread.
        _uiThreadHelper.RunOnUIThread(() =>
        {
            // Preservar seleção do documento antes da refresh
            Guid? selectedDocumentId = SelectedOpenDocument?.Id;
            OpenDocuments.Clear();

            foreach (var document in documents)
            {
                var documentModel = new DocumentModel(document);

                // A document counts as locked when any active lease names its id; each document
                // scans the whole lease list.
                var lease = documentLeases.FirstOrDefault(dl => dl.DocumentId == document.Id);
                if (lease != null)
                {
                    documentModel.IsLocked = true;
                }

                OpenDocuments.Add(documentModel);
            }

            // Restaurar seleção no documento por Id
            SelectedOpenDocument = selectedDocumentId == null
                ? OpenDocuments.FirstOrDefault()
                : OpenDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
        });
    }

    private async Task RefreshPreviousDocuments()
    {
        var version = Interlocked.Increment(ref _previousDocumentsVersion);
        var filter = new DocumentFilter
        {
            DocumentTypeId = DocumentType.RMId,
            ExcludedDocumentStatusIds = [DocumentStatus.OpenId]
        };

        var documents = await _documentService.GetAllAsync(
            searchQuery: PreviousSearchQuery,
            filter: filter,
            includes: DocumentUtil.DocumentRMIncludes,
            track: false
        );
        // Here the stale check comes straight after the single query, before sorting, since this
        // list uses no leases.
        if (version != _previousDocumentsVersion) return;

        // Ordernar por número desc
        documents = documents
            .OrderByDescending(d => d.Number)
            .ToList();

        _uiThreadHelper.RunOnUIThread(() =>
        {
            // Preservar a seleção do documento antes de limpar a coleção
            Guid? selectedDocumentId = SelectedPreviousDocument?.Id;
            PreviousDocuments.Clear();

            foreach (var document in documents)
            {
                var documentModel = new DocumentModel(document);
                PreviousDocuments.Add(documentModel);
            }

            // Restaurar seleção no documento por Id
            SelectedPreviousDocument = selectedDocumentId == null
                ? PreviousDocuments.FirstOrDefault()
                : PreviousDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
        });
    }

    #endregion

    #region Commands

    [RelayCommand]
    private async Task OpenSearch()
    {
        // Errors from the refresh are routed to the message dialog service through ShowExceptions
        // rather than thrown back to the command.
        await RefreshOpenDocuments().ShowExceptions(_messageDialogService);
    }

    [RelayCommand]
    private async Task PreviousSearch()
    {
        await RefreshPreviousDocuments().ShowExceptions(_messageDialogService);
    }

    [RelayCommand]
    private async Task ClearOpenSearch()
    {
        // No explicit reload is needed: the generated setter calls OnOpenSearchQueryChanged, which
        // refreshes. If the text is already empty, the setter sees no change and nothing reloads.
        OpenSearchQuery = string.Empty;
    }

    [RelayCommand]
    private async Task ClearPreviousSearch()
    {
        PreviousSearchQuery = string.Empty;
    }

    [RelayCommand]
    private async Task DocumentRFSearch()
    {
        var dialog = new DocumentRFSearchDialog();
        var result = dialog.ShowDialog();

        // Stops unless the dialog returned a value and a document was chosen. The chosen RF
        // document's id is passed as fromDocumentId so the RM detail dialog starts from it.
        if (result == null || dialog.Result == null) return;

        await ShowDocumentDetailDialogAsync(documentId: null, fromDocumentId: dialog.Result.Id!.Value);
    }

    [RelayCommand]
    private static async Task StockMap()
    {
        var dialog = new ProductStockOverviewDialog(new ProductStockOverviewViewModel(false));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Callers await this and then refresh, so their reload runs only after ShowDialog has
    /// returned.
    /// </summary>
    protected static async Task ShowDocumentDetailDialogAsync(Guid? documentId = null, Guid? fromDocumentId = null)
    {
        var dialog = new DocumentRMDetailDialog(documentId, fromDocumentId);
        dialog.ShowDialog();
    }


    [RelayCommand(CanExecute = nameof(CanAddDocument))]
    protected async Task AddDocument()
    {
        await ShowDocumentDetailDialogAsync();
        // Only the two lists are reloaded here; the counters change only through RefreshData, for
        // example via the document change event.
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    private static bool CanAddDocument()
    {
        return true;
    }

    [RelayCommand]
    private async Task OpenDocumentGridDoubleClick()
    {
        await EditDocument();
    }

    [RelayCommand(CanExecute = nameof(CanEditDocument))]
    public async Task EditDocument()
    {
        // Repeated from CanEditDocument because the double-click command calls this method
        // directly, without going through CanExecute.
        if (SelectedOpenDocument == null) return;

        await ShowDocumentDetailDialogAsync(documentId: SelectedOpenDocument.Id!.Value);
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    private bool CanEditDocument()
    {
        if (SelectedOpenDocument == null) return false;

        return true;
    }

    [RelayCommand]
    private async Task PreviousDocumentGridDoubleClick()
    {
        await ViewDocument();
    }

    [RelayCommand(CanExecute = nameof(CanViewDocument))]
    public async Task ViewDocument()
    {
        if (SelectedPreviousDocument == null) return;

        // The historical list gets the same detail dialog as open documents, opened by the
        // selected document's id.
        await ShowDocumentDetailDialogAsync(documentId: SelectedPreviousDocument.Id!.Value);
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    private bool CanViewDocument()
    {
        if (SelectedPreviousDocument == null) return false;

        return true;
    }

    #endregion


    #region Observable Properties

    [ObservableProperty]
    private DateTime _date = DateTime.Today;

    [ObservableProperty]
    private string _openSearchQuery = string.Empty;

    [ObservableProperty]
    private string _previousSearchQuery = string.Empty;

    [ObservableProperty]
    private ObservableCollection<DocumentModel> _openDocuments = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditDocumentCommand))]
    private DocumentModel? _selectedOpenDocument;

    [ObservableProperty]
    private ObservableCollection<DocumentModel> _previousDocuments = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ViewDocumentCommand))]
    private DocumentModel? _selectedPreviousDocument;

    [ObservableProperty]
    private int _openCount;

    [ObservableProperty]
    private int _closedCount;

    [ObservableProperty]
    private int _openRFCount;

    #endregion

    #region Property Changed Handlers

    /// <summary>
    /// Fires on every change of the text, so fast typing starts several refreshes; the version
    /// counter keeps only the latest result.
    /// </summary>
    partial void OnOpenSearchQueryChanged(string oldValue, string newValue)
    {
        _ = RefreshOpenDocuments().ShowExceptions(_messageDialogService);
    }

    partial void OnPreviousSearchQueryChanged(string oldValue, string newValue)
    {
        _ = RefreshPreviousDocuments().ShowExceptions(_messageDialogService);
    }

    #endregion


    #region Handle Events

    private void OnDocumentChanged(EntityChangedEvent<Document, Guid> evt)
    {
        // Any document change reloads the counts and both lists, whatever the entity is.
        _ = RefreshData().ShowExceptions(_messageDialogService);
    }

    private void OnDocumentLeaseChanged(DocumentLeaseChangedEvent evt)
    {
        _ = RefreshOpenDocuments().ShowExceptions(_messageDialogService);
    }

    #endregion

    #region Handle Barcode

    public async Task HandleTextInputAsync(string text)
    {
        await TryProcessBarcodeAsync(text);
    }

    private async Task<bool> TryProcessBarcodeAsync(string barcode)
    {
        // Exchange stores 1 and returns the old value. A 1 means another barcode is still being
        // handled, so this one is dropped silently with false.
        if (Interlocked.Exchange(ref _isProcessingBarcode, 1) == 1)
        {
            return false;
        }

        try
        {
            return await ProcessBarcodeAsync(barcode);
        }
        catch (Exception ex)
        {
            // Any failure during lookup or in the dialog is shown as a toast, and the read reports
            // false.
            _toastManager.ShowError($"Erro interno ao ler codigo barras: {ex.Message}");
            return false;
        }
        finally
        {
            // Cleared in finally so the gate opens again after success, rejection or error.
            Volatile.Write(ref _isProcessingBarcode, 0);
        }
    }

    /// <summary>
    /// Função comum para processar o texto do código de barras independentemente de proveniência
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    protected async Task<bool> ProcessBarcodeAsync(string text)
    {
        // Trim data entry
        string barcode = text.Trim();

        // Se o código de barras estiver vazio, não processar
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }

        // The prefix is the text before the first dot. For example, "rm.00123" gives index 2 and
        // prefix "rm", which passes the case-insensitive test; "RF.5" fails the prefix test;
        // "RM123" has no dot and is rejected.
        int index = barcode.IndexOf('.');

        // Se não existir um ponto no código de barras, não processar
        if (index < 0)
        {
            _toastManager.ShowError($"Código de barras inválido: {barcode}");
            return false;
        }

        // Extrair os prefixos do código de barras
        var prefix = barcode.Substring(0, index);

        // Se o prefixo não for válido, não processar
        if (!string.Equals(prefix, "RM", StringComparison.OrdinalIgnoreCase))
        {
            _toastManager.ShowError($"Código de barras inválido: {barcode}");
            return false;
        }

        // Processar o código de barras
        var document = await _documentService.FindByBarcodeAsync(barcode);
        // The whole trimmed code, prefix included, is what the lookup received; a null result is
        // reported by toast.
        if (document == null)
        {
            _toastManager.ShowError($"Documento não encontrado para o código de barras: {barcode}");
            return false;
        }

        // The dialog opens by the found document's id, and the method returns true only after it
        // has returned.
        await ShowDocumentDetailDialogAsync(documentId: document.Id!.Value);

        return true;
    }

    #endregion

}
