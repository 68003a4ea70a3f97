/*
 * Backs a screen that lists documents of type EX. On start it loads the session terminal's series
 * and building. It then fills three counters and two lists: open EX documents, flagged when an
 * active lease exists, and EX documents in any other status, each list narrowed by its own search
 * text. Entity and lease events, search text changes and every command that closes a detail dialog
 * trigger refreshes. Because these calls can overlap, each list refresh takes a version number and
 * drops any result that a newer call has overtaken. Scanned text passes a single-scan guard, is
 * checked as an EX code and opens the matching document's modal detail dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Interfaces;
using System.Collections.ObjectModel;

namespace Shared.Client.Wpf.ViewModels;

public partial class ShippingViewModel : ViewModelBase, ITextInputHandler
{
    private readonly IDocumentService _documentService;
    private readonly IDocumentLeaseStore _documentLeaseStore;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly IEntityEventStore _entityEventStore;
    private readonly ILocationService _locationService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly ISeriesService _seriesService;
    private readonly SessionManager _sessionManager;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;

    /// <summary>
    /// Filled by RefreshTerminal; ShowFinishedProducts dereferences the building, so
    /// InitializeAsync must have finished before that command runs.
    /// </summary>
    private Terminal? _terminal;
    private Location? _terminalBuilding;
    private Series? _terminalSeries;
    /// <summary>
    /// Flag that is 0 when idle and 1 while a scan is being processed; it is only changed through
    /// Interlocked and Volatile so that concurrent input calls see the same value.
    /// </summary>
    private int _isProcessingBarcode;
    /// <summary>
    /// Tickets that go up with each list refresh; a refresh applies its results only if its ticket
    /// is still the latest when its queries return.
    /// </summary>
    private int _openDocumentsVersion;
    private int _previousDocumentsVersion;

    /// <summary>
    /// Setting this re-evaluates EditDocument's CanExecute, so the edit button follows the
    /// selection, including the reselection done after every list rebuild.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditDocumentCommand))]
    public partial DocumentModel? SelectedOpenDocument { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ViewDocumentCommand))]
    public partial DocumentModel? SelectedPreviousDocument { get; set; }

    [ObservableProperty]
    public partial int OpenCount { get; set; }

    [ObservableProperty]
    public partial int ClosedCount { get; set; }

    [ObservableProperty]
    public partial int LateCount { get; set; }

    [ObservableProperty]
    public partial string OpenSearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PreviousSearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<DocumentModel> OpenDocuments { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<DocumentModel> PreviousDocuments { get; set; } = [];

    public ShippingViewModel(IDocumentService documentService,
                         IDocumentLeaseStore documentLeaseStore,
                         IDocumentStatusService documentStatusService,
                         IDocumentTypeService documentTypeService,
                         IEntityEventStore entityEventStore,
                         ILocationService locationService,
                         IMessageDialogService messageDialogService,
                         IProductService productService,
                         ISeriesService seriesService,
                         SessionManager sessionManager,
                         ITerminalService terminalService,
                         IToastManager toastManager)
    {
        _documentService = documentService;
        _documentLeaseStore = documentLeaseStore;
        _documentTypeService = documentTypeService;
        _entityEventStore = entityEventStore;
        _locationService = locationService;
        _messageDialogService = messageDialogService;
        _seriesService = seriesService;
        _sessionManager = sessionManager;
        _terminalService = terminalService;
        _toastManager = toastManager;

        // Any document change reloads the counters and both lists, and a lease change both lists,
        // so this runs often and from event threads; the UI updates are marshalled inside the
        // refresh methods.
        RegisterDisposable(_entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt => RefreshData()));
        RegisterDisposable(_entityEventStore.RegisterHandler<DocumentLeaseChangedEvent>(evt => RefreshDocuments()));
    }

    /// <summary>
    /// Loads the terminal before the counters and lists. Any failure in either step, such as a
    /// missing id making a .Value call throw, is shown in a message dialog instead of propagating.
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

    protected async Task RefreshTerminal()
    {
        // Requires the session to carry a terminal id and the terminal to have a series and a
        // location; a null in any of them throws InvalidOperationException here.
        _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);
        _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);
        _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);
        // Moves up at most one level: a location with a parent is replaced by that parent, and a
        // grandparent is never followed.
        if (_terminalBuilding.ParentId.HasValue)
        {
            _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
        }
    }

    protected async Task RefreshData()
    {
        await RefreshStats();
        await RefreshDocuments();
    }

    protected async Task RefreshStats()
    {
        // The three counters run one after another. Open uses the open status with MaxDate today.
        // Closed counts closed or finished documents with Date today.
        DocumentFilter openFilter = new()
        {
            DocumentTypeId = DocumentType.EXId,
            DocumentStatusIds = [DocumentStatus.OpenId],
            MaxDate = DateTime.Today
        };
        OpenCount = await _documentService.GetCountAsync(openFilter);

        DocumentFilter closedFilter = new()
        {
            DocumentTypeId = DocumentType.EXId,
            DocumentStatusIds = [DocumentStatus.ClosedId, DocumentStatus.FinishedId],
            Date = DateTime.Today
        };
        ClosedCount = await _documentService.GetCountAsync(closedFilter);

        // Same status as the open count, but with MaxDate set one day earlier (yesterday).
        DocumentFilter lateFilter = new()
        {
            DocumentTypeId = DocumentType.EXId,
            DocumentStatusIds = [DocumentStatus.OpenId],
            MaxDate = DateTime.Today.AddDays(-1)
        };
        LateCount = await _documentService.GetCountAsync(lateFilter);
    }

    protected async Task RefreshDocuments()
    {
        await Task.WhenAll(RefreshOpenDocuments(),
                           RefreshPreviousDocuments());
    }

    protected async Task RefreshOpenDocuments()
    {
        // Example: a keystroke starts call 1 and a second keystroke starts call 2 before call 1's
        // queries return; call 1 then sees 1 != 2 and discards its results.
        var version = Interlocked.Increment(ref _openDocumentsVersion);
        DocumentFilter filter = new()
        {
            DocumentTypeId = DocumentType.EXId,
            DocumentStatusIds = [DocumentStatus.OpenId]
        };

        List<Document> documents = await _documentService.GetAllAsync(OpenSearchQuery, filter, DocumentUtil.DocumentEXIncludes);
        documents = documents.OrderByDescending(d => d.Number).ToList();

        // Buscar locks ativos
        List<DocumentLease> documentLeases = await _documentLeaseStore.GetActiveAsync();
        // The check comes after both awaits, so a refresh that started later suppresses this one
        // even if this one finishes last.
        if (version != _openDocumentsVersion) return;

        _uiThreadHelper.RunOnUIThread(() =>
        {
            // The selection is kept by id across the rebuild. If nothing was selected, the first
            // row is chosen. If the selected document has left the list, FirstOrDefault yields
            // null and the selection clears.
            Guid? selectedDocumentId = SelectedOpenDocument?.Id;

            OpenDocuments.Clear();
            foreach (var document in documents)
            {
                DocumentModel model = new(document);
                // A document is shown as locked when at least one active lease carries its id; Id
                // is assumed non-null.
                if (documentLeases.FirstOrDefault(dl => dl.DocumentId == document.Id!.Value) != null)
                {
                    model.IsLocked = true;
                }
                OpenDocuments.Add(model);
            }

            SelectedOpenDocument = selectedDocumentId is null
                                   ? OpenDocuments.FirstOrDefault()
                                   : OpenDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
        });
    }

    protected async Task RefreshPreviousDocuments()
    {
        var version = Interlocked.Increment(ref _previousDocumentsVersion);
        DocumentFilter filter = new()
        {
            DocumentTypeId = DocumentType.EXId,
            ExcludedDocumentStatusIds = [DocumentStatus.OpenId]
        };

        // Every EX document whose status is not open, filtered by the second search box, newest
        // number first.
        List<Document> documents = await _documentService.GetAllAsync(PreviousSearchQuery, filter, DocumentUtil.DocumentEXIncludes);
        documents = documents.OrderByDescending(d => d.Number).ToList();
        if (version != _previousDocumentsVersion) return;

        _uiThreadHelper.RunOnUIThread(() =>
        {
            Guid? selectedDocumentId = SelectedPreviousDocument?.Id;

            PreviousDocuments.Clear();
            foreach (var document in documents)
            {
                DocumentModel model = new(document);
                PreviousDocuments.Add(model);
            }

            SelectedPreviousDocument = selectedDocumentId is null
                                       ? PreviousDocuments.FirstOrDefault()
                                       : PreviousDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
        });
    }

    [RelayCommand]
    private async Task OpenSearch()
    {
        // Both search commands reload both lists, not only the one whose box was searched.
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    [RelayCommand]
    private async Task PreviousSearch()
    {
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    [RelayCommand]
    private async Task ClearOpenSearch()
    {
        // Clearing only changes the property. The generated change handler then starts the list
        // refresh, and only when the text was not already empty.
        OpenSearchQuery = string.Empty;
    }

    [RelayCommand]
    private async Task ClearPreviousSearch()
    {
        PreviousSearchQuery = string.Empty;
    }

    [RelayCommand]
    private async Task ShowDocumentECSearchDialog()
    {
        DocumentECSearchDialog documentECSearchDialog = new();
        // Stops when the dialog returns no result value or nothing was picked. HasValue alone is
        // not checked against true, so the picked item decides.
        if (!documentECSearchDialog.ShowDialog().HasValue || documentECSearchDialog.Result == null)
        {
            return;
        }

        // Opens the EX detail dialog without a document id and with the picked document passed as
        // fromDocumentId.
        await ShowDocumentDetailDialogAsync(documentId: null,
                                            fromDocumentId: documentECSearchDialog.Result.Id!.Value);
    }

    [RelayCommand]
    private void ShowFinishedProducts()
    {
        // Lists stock in display mode (isSelection false) scoped to the terminal's building,
        // resolved one level up from the terminal's location.
        ProductionStockMapViewModel viewModel = new(isSelection: false,
                                                    buildingId: _terminalBuilding!.Id!.Value);

        new ProductionStockMapDialog(viewModel).ShowDialog();
    }

    protected static async Task ShowDocumentDetailDialogAsync(Guid? documentId = null,
                                                              Guid? fromDocumentId = null)
    {
        // ShowDialog is modal and blocks until the user closes it. Callers therefore await this
        // and then refresh, so the lists reflect whatever the dialog changed.
        DocumentEXDetailDialog documentEXDetailDialog = new(documentId, fromDocumentId);
        documentEXDetailDialog.ShowDialog();

        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanAddDocument))]
    protected async Task AddDocument()
    {
        await ShowDocumentDetailDialogAsync();
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    /// <summary>
    /// Always true, so AddDocument is never disabled.
    /// </summary>
    private static bool CanAddDocument()
    {
        return true;
    }

    /// <summary>
    /// Double-clicking the open grid goes through the same path as EditDocument, including its
    /// null-selection guard.
    /// </summary>
    [RelayCommand]
    private async Task OpenDocumentGridDoubleClick()
    {
        await EditDocument();
    }

    [RelayCommand]
    private async Task PreviousDocumentGridDoubleClick()
    {
        await ViewDocument();
    }

    [RelayCommand(CanExecute = nameof(CanEditDocument))]
    public async Task EditDocument()
    {
        // Repeats the CanExecute check, because the double-click command calls this directly
        // without consulting CanEditDocument.
        if (SelectedOpenDocument == null) return;
        await ShowDocumentDetailDialogAsync(documentId: SelectedOpenDocument.Id!.Value);
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    private bool CanEditDocument()
    {
        if (SelectedOpenDocument == null) return false;

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanViewDocument))]
    private async Task ViewDocument()
    {
        if (SelectedPreviousDocument == null) return;
        await ShowDocumentDetailDialogAsync(documentId: SelectedPreviousDocument.Id!.Value);
        await RefreshDocuments().ShowExceptions(_messageDialogService);
    }

    private bool CanViewDocument()
    {
        if (SelectedPreviousDocument == null) return false;

        return true;
    }

    public async Task HandleTextInputAsync(string text)
    {
        await TryProcessBarcodeAsync(text);
    }

    private async Task<bool> TryProcessBarcodeAsync(string barcode)
    {
        // Atomically sets the flag to 1 and reads its old value. If a scan was already running,
        // the new text is dropped with false and no message.
        if (Interlocked.Exchange(ref _isProcessingBarcode, 1) == 1) return false;
        try
        {
            // Any exception from validation, lookup or the dialog is turned into an error toast
            // and a false result.
            return await ProcessBarcodeAsync(barcode);
        }
        catch (Exception ex)
        {
            _toastManager.ShowError("Erro interno ao ler codigo barras: " + ex.Message);
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so a failing scan never leaves the
            // guard stuck at 1.
            Volatile.Write(ref _isProcessingBarcode, 0);
        }
    }

    public async Task<bool> ProcessBarcodeAsync(string text)
    {
        var barcode = text.Trim();
        // Whitespace-only input is ignored silently, unlike malformed codes, which produce a
        // toast.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }

        // Only the first '.' splits the code. For example, "ex.12.3" gives prefix "ex", which
        // passes the case-insensitive EX check, while "EXP.1" fails it.
        int separatorIndex = barcode.IndexOf('.');
        if (separatorIndex < 0)
        {
            _toastManager.ShowError("Código de barras inválido: " + barcode);
            return false;
        }

        var prefix = barcode[..separatorIndex];
        if (!string.Equals(prefix, "EX", StringComparison.OrdinalIgnoreCase))
        {
            _toastManager.ShowError("Código de barras inválido: " + barcode);
            return false;
        }

        // The lookup uses the whole trimmed code, prefix included, not only the part after the
        // separator.
        Document? document = await _documentService.FindByBarcodeAsync(barcode);
        if (document == null)
        {
            _toastManager.ShowError("Documento não encontrado para o código de barras: " + barcode);
            return false;
        }

        // Returns true only after the detail dialog has been shown and closed.
        await ShowDocumentDetailDialogAsync(documentId: document.Id!.Value);
        return true;
    }

    partial void OnOpenSearchQueryChanged(string oldValue, string newValue)
    {
        // Fires on each change of the search text without awaiting. Overlapping calls are settled
        // by the version check, and errors surface through ShowExceptions.
        _ = RefreshOpenDocuments().ShowExceptions(_messageDialogService);
    }

    partial void OnPreviousSearchQueryChanged(string oldValue, string newValue)
    {
        _ = RefreshPreviousDocuments().ShowExceptions(_messageDialogService);
    }
}
