/*
 * Drives a WPF screen for EX-type documents. It shows counters of open, late and today's closed
 * documents, plus two searchable lists: open documents, and documents in any other status.
 * Initialization loads the terminal, its series and its building from the session, then the
 * counters and the lists. After that, document events reload everything, while lease events and
 * search text changes reload only the lists. Each list refresh carries a version number, so an
 * older, slower query cannot overwrite a newer one. Barcode text from ITextInputHandler is handled
 * one scan at a time and opens the matching document in the detail dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class LogisticAdjustmentsViewModel : ViewModelBase, ITextInputHandler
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
        /// Set by RefreshTerminal during initialization; _terminalBuilding is later passed to the
        /// finished-products dialog.
        /// </summary>
        private Terminal _terminal;
        private Location _terminalBuilding;
        private Series _terminalSeries;
        /// <summary>
        /// Incremented at the start of each list refresh. A refresh whose number is no longer the
        /// latest after its awaits discards its results.
        /// </summary>
        private int _openDocumentsVersion;
        private int _previousDocumentsVersion;

        public LogisticAdjustmentsViewModel(IDocumentService documentService,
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

            // Any document change reloads the counters and both lists, and a lease change reloads
            // both lists; the handlers are registered as disposables so they end with the view model.
            _ = RegisterDisposable(_entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt =>
            {
                return RefreshData();
            }));

            _ = RegisterDisposable(_entityEventStore.RegisterHandler<DocumentLeaseChangedEvent>(evt =>
            {
                return RefreshDocuments();
            }));
        }

        [ObservableProperty]
        private string openSearchQuery = string.Empty;

        /// <summary>
        /// Each change to the open search text reloads only the open list. Rapid typing starts
        /// several overlapping queries, and the version check keeps only the last.
        /// </summary>
        partial void OnOpenSearchQueryChanged(string oldValue, string newValue)
        {
            _ = RefreshOpenDocuments().ShowExceptions(_messageDialogService);
        }

        [ObservableProperty]
        private string previousSearchQuery = string.Empty;

        partial void OnPreviousSearchQueryChanged(string oldValue, string newValue)
        {
            _ = RefreshPreviousDocuments().ShowExceptions(_messageDialogService);
        }


        /// <summary>
        /// Both lists are cleared and refilled in place rather than replaced, so bound controls
        /// keep the same collection instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DocumentModel> openDocuments = [];

        [ObservableProperty]
        private ObservableCollection<DocumentModel> previousDocuments = [];

        /// <summary>
        /// The edit command re-evaluates CanEditDocument whenever the selection changes, so its
        /// button disables when nothing is selected.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditDocumentCommand))]
        private DocumentModel selectedOpenDocument;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ViewDocumentCommand))]
        private DocumentModel selectedPreviousDocument;

        /// <summary>
        /// The three counters are written only by RefreshStats.
        /// </summary>
        [ObservableProperty]
        private int openCount = 0;

        [ObservableProperty]
        private int closedCount = 0;

        [ObservableProperty]
        private int lateCount = 0;

        /// <summary>
        /// If RefreshTerminal throws, for example because the session has no terminal id,
        /// RefreshData is skipped and the error is shown in a message box.
        /// </summary>
        protected async override Task InitializeAsync()
        {
            try
            {
                await RefreshTerminal();
                await RefreshData();
            }
            catch (Exception ex)
            {
                _messageDialogService.Show(ex.Message, "Erro - SupplierReceiptViewModel.LoadDataAsync",
                                          MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// Each step depends on the previous one. A null TerminalId, SeriesId or LocationId makes
        /// the Value access throw.
        /// </summary>
        protected async Task RefreshTerminal()
        {
            _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value);
            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId.Value);
            _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId.Value);
            // Only one level is climbed. If the terminal's location has a parent, that parent
            // becomes the building; otherwise the location itself is used.
            if (_terminalBuilding.ParentId.HasValue)
                _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
        }

        protected async Task RefreshData()
        {
            // Counts are loaded at start and on document changes; lease events refresh only the
            // lists.
            await RefreshStats();
            await RefreshDocuments();
        }

        protected async Task RefreshStats()
        {
            // The open and late counts differ only in MaxDate: today for open, yesterday for late.
            // The closed count uses Date instead and includes both closed and finished statuses.
            DocumentFilter documentFilter = new()
            {
                DocumentTypeId = DocumentType.EXId,
                DocumentStatusIds = [DocumentStatus.OpenId],
                MaxDate = DateTime.Today
            };

            OpenCount = await _documentService.GetCountAsync(documentFilter);

            documentFilter = new()
            {
                DocumentTypeId = DocumentType.EXId,
                DocumentStatusIds = [DocumentStatus.ClosedId, DocumentStatus.FinishedId],
                Date = DateTime.Today
            };

            ClosedCount = await _documentService.GetCountAsync(documentFilter);

            documentFilter = new()
            {
                DocumentTypeId = DocumentType.EXId,
                DocumentStatusIds = [DocumentStatus.OpenId],
                MaxDate = DateTime.Today.AddDays(-1)
            };

            LateCount = await _documentService.GetCountAsync(documentFilter);
        }

        protected async Task RefreshDocuments()
        {
            await Task.WhenAll([RefreshOpenDocuments(), RefreshPreviousDocuments()]);
        }

        protected async Task RefreshOpenDocuments()
        {
            // For example, typing "a" then "ab" quickly gives versions 1 and 2. When the "a" query
            // finishes, the field already holds 2, so its results are dropped.
            var version = Interlocked.Increment(ref _openDocumentsVersion);
            DocumentFilter documentFilter = new()
            {
                DocumentTypeId = DocumentType.EXId,
                DocumentStatusIds = [DocumentStatus.OpenId],
            };

            // Results are sorted by Number descending, so the highest-numbered document is first.
            List<Document> documents = await _documentService.GetAllAsync(OpenSearchQuery, documentFilter, DocumentUtil.DocumentEXIncludes);
            var openDocuments = documents
                .OrderByDescending(d => d.Number)
                .ToList();

            // Leases are read after the documents and only for this list. The previous list never
            // shows a lock flag.
            List<DocumentLease> documentLeases = await _documentLeaseStore.GetActiveAsync();
            // This check runs after both awaits, so a newer refresh that started during either one
            // wins.
            if (version != _openDocumentsVersion) return;

            _uiThreadHelper.RunOnUIThread(() =>
            {
                // The selected id is captured before Clear. Clearing the collection can reset the
                // bound selection.
                Guid? selectedDocumentId = SelectedOpenDocument?.Id;

                OpenDocuments.Clear();
                foreach (Document document in openDocuments)
                {
                    DocumentModel openDocumentModel = new(document);

                    // A document is flagged as locked when any active lease carries its id.
                    // Otherwise IsLocked stays at the model's default.
                    DocumentLease documentLease = documentLeases.FirstOrDefault(dl => dl.DocumentId == document.Id.Value);
                    if (documentLease != null)
                        openDocumentModel.IsLocked = true;

                    OpenDocuments.Add(openDocumentModel); // Add para a Obs Collect
                }

                // With no prior selection, the first row is chosen. If the previously selected
                // document has gone from the results, the selection becomes null and the edit
                // command disables.
                SelectedOpenDocument = selectedDocumentId == null
                                        ? OpenDocuments.FirstOrDefault()
                                        : OpenDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
            });
        }

        protected async Task RefreshPreviousDocuments()
        {
            var version = Interlocked.Increment(ref _previousDocumentsVersion);
            // Every EX document whose status is not open lands here, whatever its date.
            DocumentFilter documentFilter = new()
            {
                DocumentTypeId = DocumentType.EXId,
                ExcludedDocumentStatusIds = [DocumentStatus.OpenId]
            };

            List<Document> documents = await _documentService.GetAllAsync(PreviousSearchQuery, documentFilter, DocumentUtil.DocumentEXIncludes);
            var previousDocuments = documents
                                        .OrderByDescending(d => d.Number)
                                        .ToList();
            // Same stale-result check as the open list, using its own counter so the two lists
            // never cancel each other.
            if (version != _previousDocumentsVersion) return;

            _uiThreadHelper.RunOnUIThread(() =>
            {
                Guid? selectedDocumentId = SelectedPreviousDocument?.Id;

                PreviousDocuments.Clear();
                foreach (var document in previousDocuments)
                {
                    DocumentModel previousDocumentModel = new(document);
                    PreviousDocuments.Add(previousDocumentModel);
                }

                // Selection is restored the same way as in the open list: by id, else the first
                // row.
                SelectedPreviousDocument = selectedDocumentId == null
                    ? PreviousDocuments.FirstOrDefault()
                    : PreviousDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
            });
        }

        [RelayCommand]
        private async Task OpenSearch()
        {
            // Both search commands reload both lists, each with its own current query text.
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
            // Assigning an empty string triggers the change handler, which reloads the open list.
            // If the query is already empty, the value does not change and nothing reloads.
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
            DocumentECSearchDialog dialog = new();
            // Returns early when ShowDialog gives null or the dialog produced no result. Otherwise
            // the chosen document's id becomes fromDocumentId for a new detail dialog.
            if (!dialog.ShowDialog().HasValue || dialog.Result == null)
                return;

            await ShowDocumentDetailDialogAsync(documentId: null, fromDocumentId: dialog.Result.Id.Value);
        }

        [RelayCommand]
        private void ShowFinishedProducts()
        {
            // Uses the building resolved by RefreshTerminal. It therefore depends on
            // initialization having succeeded.
            ProductionStockMapViewModel viewModel = new(isSelection: false,
                                                        _terminalBuilding.Id.Value);
            ProductionStockMapDialog dialog = new(viewModel);
            dialog.ShowDialog();
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, so callers that refresh afterwards reload the
        /// lists after any edits made in the dialog.
        /// </summary>
        protected static async Task ShowDocumentDetailDialogAsync(Guid? documentId = null,
                                                                  Guid? fromDocumentId = null)
        {
            DocumentEXDetailDialog dialog = new(documentId, fromDocumentId);
            dialog.ShowDialog();
        }

        [RelayCommand(CanExecute = nameof(CanAddDocument))]
        protected async Task AddDocument()
        {
            await ShowDocumentDetailDialogAsync();
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        /// <summary>
        /// Adding is always allowed.
        /// </summary>
        private static bool CanAddDocument()
            => true;

        [RelayCommand]
        private async Task OpenDocumentGridDoubleClick()
        {
            // The double-click path calls EditDocument directly, without going through CanExecute.
            // That is why EditDocument repeats the null check.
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
            // Guards against a double-click on an empty area, or a selection cleared by a refresh.
            if (SelectedOpenDocument == null)
                return;

            await ShowDocumentDetailDialogAsync(documentId: SelectedOpenDocument.Id.Value);
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        private bool CanEditDocument()
        {
            if (SelectedOpenDocument == null)
                return false;

            return true;
        }

        [RelayCommand(CanExecute = nameof(CanViewDocument))]
        private async Task ViewDocument()
        {
            // Same guard as EditDocument, since PreviousDocumentGridDoubleClick calls ViewDocument
            // without checking CanExecute.
            if (SelectedPreviousDocument == null)
                return;

            await ShowDocumentDetailDialogAsync(documentId: SelectedPreviousDocument.Id.Value);
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        private bool CanViewDocument()
        {
            if (SelectedPreviousDocument == null)
                return false;

            return true;
        }

        /// <summary>
        /// Holds 1 while a scan is being processed and 0 otherwise.
        /// </summary>
        private int _isProcessingBarcode;

        public async Task HandleTextInputAsync(string text)
        {
            await TryProcessBarcodeAsync(text);
        }

        private async Task<bool> TryProcessBarcodeAsync(string barcode)
        {
            // Exchange sets the flag and returns its old value. If another scan is still running
            // (old value 1), this one is dropped silently and returns false.
            if (Interlocked.Exchange(ref _isProcessingBarcode, 1) == 1)
                return false;

            try
            {
                // Any exception from the lookup or the dialog is turned into an error toast
                // instead of escaping to the input source.
                return await ProcessBarcodeAsync(barcode);
            }
            catch (Exception ex)
            {
                _toastManager.ShowError($"Erro interno ao ler codigo barras: {ex.Message}", "", "");
                return false;
            }
            finally
            {
                // Cleared in finally, so a failed scan never blocks later scans.
                Volatile.Write(ref _isProcessingBarcode, 0);
            }
        }

        public async Task<bool> ProcessBarcodeAsync(string text)
        {
            // Blank input returns false without a toast. For example, " ex.123 " becomes "ex.123".
            var barcode = text.Trim();
            if (string.IsNullOrWhiteSpace(barcode)) return false;

            // The first dot separates the prefix. "EX123", with no dot, is rejected.
            var dotIndex = barcode.IndexOf('.');
            if (dotIndex < 0)
            {
                _toastManager.ShowError($"Código de barras inválido: {barcode}", "", "");
                return false;
            }

            // Comparison ignores case, so "ex.123" passes and "AB.1" fails with the same message.
            var prefix = barcode.Substring(0, dotIndex);
            if (!string.Equals(prefix, "EX", StringComparison.OrdinalIgnoreCase))
            {
                _toastManager.ShowError($"Código de barras inválido: {barcode}", "", "");
                return false;
            }

            // The whole trimmed barcode, prefix included, is used for the lookup.
            Document document = await _documentService.FindByBarcodeAsync(barcode);
            if (document == null)
            {
                _toastManager.ShowError($"Documento não encontrado para o código de barras: {barcode}", "", "");
                return false;
            }

            // The lists are not refreshed here. Changes made in the dialog arrive through the
            // document and lease event handlers registered in the constructor.
            await ShowDocumentDetailDialogAsync(documentId: document.Id.Value);
            return true;
        }
    }
}
