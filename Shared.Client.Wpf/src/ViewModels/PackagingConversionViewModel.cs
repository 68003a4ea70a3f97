/*
 * View model for the packaging conversion screen. It shows today's counters, a searchable list of
 * open documents and a list of documents in any other status, and opens the detail dialog from
 * buttons, grid double-clicks or a scanned barcode. On start it loads the terminal's series and
 * building before the data. RefreshStats and the two list refreshes are driven by search text,
 * commands and entity events. The list refreshes can overlap, so each one stamps a version number
 * and only the newest is allowed to fill its list on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Windows;

using Shared.Client.Interfaces;
using Shared.Wpf.Interfaces;

namespace Shared.Client.Wpf.ViewModels {
    /// <summary>
    /// Modelo de visualização para conversão de embalagem.
    /// Gerencia o estado e a lógica da tela responsável por registrar,
    /// listar e editar documentos de conversão de embalagem.
    /// </summary>
    public partial class PackagingConversionViewModel: ViewModelBase, ITextInputHandler {

        #region Variables

        private IDocumentService _documentService;
        private IDocumentLeaseStore _documentLeaseStore;
        private IDocumentTypeService _documentTypeService;
        private IEntityEventStore _entityEventStore;
        private ILocationService _locationService;
        private IMessageDialogService _messageDialogService;
        private ISeriesService _seriesService;
        private SessionManager _sessionManager;
        private ITerminalService _terminalService;
        private IToastManager _toastManager;

        /// <summary>
        /// Terminal context filled by RefreshTerminal; these stay null until it completes, which
        /// ShowFinishedProducts checks for the building.
        /// </summary>
        private Terminal _terminal;
        private Location _terminalBuilding;
        private Series _terminalSeries;

        /// <summary>
        /// Barcode guard flag, 0 when idle and 1 while a scan is being processed, only touched
        /// through Interlocked and Volatile.
        /// </summary>
        private int _isProcessingBarcode;
        /// <summary>
        /// Each list refresh increments its counter on entry and compares it after its awaits, so a
        /// refresh that was overtaken by a newer one discards its results.
        /// </summary>
        private int _openDocumentsVersion;
        private int _previousDocumentsVersion;
		#endregion

		#region Observed Properties

		/// <summary>
		/// The attribute makes EditDocumentCommand re-query CanEditDocument whenever the selection
		/// changes, enabling or disabling the edit button.
		/// </summary>
		[ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditDocumentCommand))]
        public partial DocumentModel SelectedOpenDocument {
            get; set;
        }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ViewDocumentCommand))]
        public partial DocumentModel SelectedPreviousDocument {
            get; set;
        }

        /// <summary>
        /// The three counters are only written by RefreshStats.
        /// </summary>
        [ObservableProperty]
        public partial int OpenCount { get; set; }

        [ObservableProperty]
        public partial int ClosedCount { get; set; }

        [ObservableProperty]
        public partial int LateCount { get; set; }


        // Search
        [ObservableProperty]
        public partial ObservableCollection<DocumentModel> OpenDocuments { get; set; } = [];

        [ObservableProperty]
        public partial ObservableCollection<DocumentModel> PreviousDocuments { get; set; } = [];

        [ObservableProperty]
        public partial string OpenSearchQuery { get; set; } = string.Empty;
        /// <summary>
        /// Every change to the query text reloads the open list immediately; several reloads can
        /// overlap while typing, and only the latest one fills the list.
        /// </summary>
        partial void OnOpenSearchQueryChanged(string oldValue, string newValue) {
            _ = RefreshOpenDocuments().ShowExceptions(_messageDialogService);

        }

        [ObservableProperty]
        public partial string PreviousSearchQuery { get; set; } = string.Empty;
        /// <summary>
        /// Works like the open query handler, but reloads only the previous list under its own
        /// version counter.
        /// </summary>
        partial void OnPreviousSearchQueryChanged(string oldValue, string newValue) {
            _ = RefreshPreviousDocuments().ShowExceptions(_messageDialogService);

        }
		#endregion

		#region Constructors

		public PackagingConversionViewModel(IDocumentService documentService, IDocumentLeaseStore documentLeaseStore, IDocumentStatusService documentStatusService, IDocumentTypeService documentTypeService, IEntityEventStore entityEventStore, ILocationService locationService, IMessageDialogService messageDialogService, IProductService productService, ISeriesService seriesService, 
            SessionManager sessionManager, ITerminalService terminalService, IToastManager toastManager) {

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
            // both lists, so a document opened or closed at another terminal shows up without a
            // manual search.
            RegisterDisposable(_entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt => {
				return RefreshData();
            }));
            RegisterDisposable(_entityEventStore.RegisterHandler<DocumentLeaseChangedEvent>(evt => {
                return RefreshDocuments();
            }));
        }
        #endregion

        #region Load Data

        /// <summary>
        /// Both steps share one try, so if the terminal context fails to load the data is not
        /// loaded either and the message is shown instead.
        /// </summary>
        protected override async Task InitializeAsync() {
            try {
                await RefreshTerminal();
                await RefreshData();
            }
            catch (Exception ex) {
                _messageDialogService.Show(ex.Message, "Erro - SupplierReceiptViewModel.LoadDataAsync", Shared.Ui.Enums.MessageDialogButton.OK);
            }
        }

        /// <summary>
        /// Each .Value on a null id throws InvalidOperationException, which InitializeAsync
        /// catches. When the terminal's location has a parent, the parent replaces it, one level
        /// only, so a terminal placed in a room under a building resolves to that building.
        /// </summary>
        protected async Task RefreshTerminal() {
            _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);
            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);
            _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);
            if(_terminalBuilding.ParentId != null) {
                _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId!.Value);
            }
        }

		#endregion

		#region Refresh Data

		/// <summary>
		/// Runs the stats first, then both lists; a failure in the stats skips the lists.
		/// </summary>
		protected async Task RefreshData() {
            await RefreshStats();
            await RefreshDocuments();
        }

        /// <summary>
        /// The open and late filters differ only in MaxDate, today versus yesterday, so with today
        /// being the 10th the late count uses a MaxDate of the 9th, while the closed count covers
        /// closed or finished documents with Date equal to today.
        /// </summary>
        protected async Task RefreshStats() {

            //Open
            var openFilter = new DocumentFilter {
                DocumentTypeId = DocumentType.CEId,
                DocumentStatusIds = [DocumentStatus.OpenId],
                MaxDate = DateTime.Today
            };
            OpenCount = await _documentService.GetCountAsync(openFilter);

            //Closed
            var closedFilter = new DocumentFilter {
                DocumentTypeId = DocumentType.CEId,
                DocumentStatusIds = [DocumentStatus.ClosedId, DocumentStatus.FinishedId],
                Date = DateTime.Today
            };
            ClosedCount = await _documentService.GetCountAsync(closedFilter);

            //Late
            var lateFilter = new DocumentFilter {
                DocumentTypeId = DocumentType.CEId,
                DocumentStatusIds = [DocumentStatus.OpenId],
                MaxDate = DateTime.Today.AddDays(-1)
            };
            LateCount = await _documentService.GetCountAsync(lateFilter);
        }

        /// <summary>
        /// Both lists load concurrently; WhenAll surfaces an exception from either after both
        /// finish.
        /// </summary>
        protected async Task RefreshDocuments() {
            await Task.WhenAll([RefreshOpenDocuments(), RefreshPreviousDocuments()]);
        }

        protected async Task RefreshOpenDocuments() {
            // Taken before any await, so a later call always gets a higher number than this one.
            var version = Interlocked.Increment(ref _openDocumentsVersion);
            var openFilter = new DocumentFilter {
                DocumentTypeId = DocumentType.CEId,
                DocumentStatusIds = [DocumentStatus.OpenId],
            };
            var documents = await _documentService.GetAllAsync(OpenSearchQuery, filter: openFilter, DocumentUtil.DocumentEXIncludes);
            documents = [.. documents.OrderByDescending(d => d.Number)];
			// Active leases are fetched so documents currently held elsewhere can be flagged as
			// locked.
			var documentLeases = await _documentLeaseStore.GetActiveAsync();
            // Checked after both awaits, so an older query that finishes late cannot overwrite a
            // newer result.
            if (version != _openDocumentsVersion) {
                return;
            }
            _uiThreadHelper.RunOnUIThread(() => {
                // The previous selection is kept by id across the reload; if nothing was selected
                // the first row is chosen, and if the selected document is no longer in the list
                // the selection becomes null, which disables the edit command.
                Guid? selectedDocumentId = SelectedOpenDocument?.Id;
                OpenDocuments.Clear();
                foreach (var document in documents) {
                    var model = new DocumentModel(document);
                    // A document is locked when any active lease carries its id.
                    if (documentLeases.FirstOrDefault(dl => dl.DocumentId == document.Id!.Value) != null) {
                        model.IsLocked = true;
                    }
                    OpenDocuments.Add(model);
                }
                // Restore selection or default to first
                SelectedOpenDocument = (selectedDocumentId == null) ? OpenDocuments.FirstOrDefault() : OpenDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
            });
        }

        protected async Task RefreshPreviousDocuments() {
            // Same versioning as the open list, but the check comes right after the single query
            // and no lease flags are set on these rows.
            var version = Interlocked.Increment(ref _previousDocumentsVersion);
            var previousFilter = new DocumentFilter {
                DocumentTypeId = DocumentType.CEId,
                ExcludedDocumentStatusIds = [DocumentStatus.OpenId],
            };
            var documents = await _documentService.GetAllAsync(PreviousSearchQuery, filter: previousFilter, DocumentUtil.DocumentEXIncludes);
            if (version != _previousDocumentsVersion) {
                return;
            }
            documents = [.. documents.OrderByDescending(d => d.Number)];
            _uiThreadHelper.RunOnUIThread(() => {
                Guid? selectedDocumentId = SelectedPreviousDocument?.Id;
                PreviousDocuments.Clear();
                foreach (var document in documents) {
                    var model = new DocumentModel(document);
					PreviousDocuments.Add(model);
                }
                // Restore selection or default to first
                SelectedPreviousDocument = (selectedDocumentId == null) ? PreviousDocuments.FirstOrDefault() : PreviousDocuments.FirstOrDefault(d => d.Id == selectedDocumentId);
            });
        }
        #endregion

        #region Search Commands

        /// <summary>
        /// Awaited here, unlike the query change handlers, so the command stays busy until both
        /// lists are back.
        /// </summary>
        [RelayCommand]
        private async Task OpenSearch() {
            // Both lists are reloaded, not only the one being searched.
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        [RelayCommand]
        private async Task PreviousSearch() {
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        /// <summary>
        /// Setting the property runs OnOpenSearchQueryChanged, which reloads the list; if the text
        /// is already empty the setter raises no change and nothing reloads.
        /// </summary>
        [RelayCommand]
        private async Task ClearOpenSearch() {
            OpenSearchQuery = string.Empty;
        }

        [RelayCommand]
        private async Task ClearPreviousSearch() {
            PreviousSearchQuery = string.Empty;
        }
        #endregion

        #region Button Commands

        /// <summary>
        /// The stock map dialog is modal and receives the resolved building id, the parent location
        /// when one exists.
        /// </summary>
        [RelayCommand]
        private void ShowFinishedProducts() {
            if (_terminalBuilding == null) {
                _messageDialogService.ShowError("Localização do terminal não carregada", "Erro");
                return;
            }
            var vm = new ProductionStockMapViewModel(false, _terminalBuilding!.Id!.Value);
            var dialog = new ProductionStockMapDialog(vm);
            dialog.ShowDialog();
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, so callers only continue, and refresh, after
        /// the user is done; a null id opens the dialog for a new document.
        /// </summary>
        protected static async Task ShowDocumentDetailDialogAsync(Guid? documentId = null) {
            var dialog = new PackagingConversionDetailDialog(documentId);
            dialog.ShowDialog();
        }

        [RelayCommand(CanExecute = nameof(CanAddDocument))]
        protected async Task AddDocument() {
            await ShowDocumentDetailDialogAsync();
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        private static bool CanAddDocument() {
            return true;
        }

        [RelayCommand]
        private async Task OpenDocumentGridDoubleClick() {
            await EditDocument();
        }

        [RelayCommand]
        private async Task PreviousDocumentGridDoubleClick() {
            await ViewDocument();
        }

        /// <summary>
        /// The null check repeats CanEditDocument because the double-click command calls this
        /// method directly, bypassing the command's CanExecute.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditDocument))]
        public async Task EditDocument() {
            if (SelectedOpenDocument == null) {
                return;
            }
            await ShowDocumentDetailDialogAsync(SelectedOpenDocument.Id!.Value);
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        private bool CanEditDocument() {
            if (SelectedOpenDocument == null) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Previous documents open in the same detail dialog as open ones; the method differs from
        /// EditDocument only in which selection it reads.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanViewDocument))]
        private async Task ViewDocument() {
            if (SelectedPreviousDocument == null) {
                return;
            }
            await ShowDocumentDetailDialogAsync(SelectedPreviousDocument.Id!.Value);
            await RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        private bool CanViewDocument() {
            if (SelectedPreviousDocument == null) {
                return false;
            }
            return true;
        }
        #endregion

        #region ITextInputHandler

        /// <summary>
        /// The success flag from the scan is dropped; feedback reaches the user only through toasts
        /// or the dialog.
        /// </summary>
        public async Task HandleTextInputAsync(string text) {
            await TryProcessBarcodeAsync(text);
        }

        private async Task<bool> TryProcessBarcodeAsync(string barcode) {
            // Exchange sets the flag and returns its old value in one step, so a scan arriving
            // while another is still being handled is dropped with false rather than queued.
            if (Interlocked.Exchange(ref _isProcessingBarcode, 1) == 1) {
                return false;
            }
            try {
                return await ProcessBarcodeAsync(barcode);
            }
            catch (Exception ex) {
                _toastManager.ShowError("Erro interno ao ler codigo barras: " + ex.Message);
                return false;
            }
            finally {
                // Released in finally so that a thrown exception or an early return cannot leave
                // scanning blocked.
                Volatile.Write(ref _isProcessingBarcode, 0);
            }
        }

        /// <summary>
        /// Public and unguarded, so calling it directly skips the one-scan-at-a-time flag held by
        /// TryProcessBarcodeAsync.
        /// </summary>
        public async Task<bool> ProcessBarcodeAsync(string text) {
            var barcode = text.Trim();
            // Empty or whitespace input returns false without any toast.
            if (string.IsNullOrWhiteSpace(barcode)) {
                return false;
            }

            // A code with no dot, such as "12345", is rejected before any lookup.
            var dotIndex = barcode.IndexOf('.');
            if (dotIndex < 0) {
                _toastManager.ShowError("Código de barras inválido: " + barcode);
                return false;
            }

            // The prefix is everything before the first dot, so a code such as "ce.123" yields
            // "ce", which passes the case-insensitive check below; the full trimmed code, not the
            // prefix, is what gets looked up.
            var docTypeAbv = barcode.Substring(0, dotIndex);

            if (!string.Equals(docTypeAbv, "CE", StringComparison.OrdinalIgnoreCase)) {
                _toastManager.ShowError("Código de barras inválido: " + barcode);
                return false;
            }

            // A null result means no document matches the full code and is reported by toast.
            var document = await _documentService.FindByBarcodeAsync(barcode);
            if (document == null) {
                _toastManager.ShowError("Documento não encontrado para o código de barras: " + barcode);
                return false;
            }
            // The dialog is modal, so this returns true only after the user closes it, and the
            // guard flag stays set meanwhile.
            await ShowDocumentDetailDialogAsync(document.Id!.Value);
            return true;
        }
        #endregion
    }
}
