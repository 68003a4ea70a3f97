/*
 * Lets the user pick a confirmed "RF"-type document, optionally narrowed to one supplier, and
 * returns it to the owner through RequestClose. Product types load first, and the supplier search
 * uses them to limit the suppliers it offers. Documents load into an observable list shown through
 * a view sorted by newest CreatedAt. Each change of SelectedSupplier reloads the list in the
 * background, and a version counter drops any result that a newer reload has overtaken. Confirm
 * returns the selection directly, and Preview returns it only after the preview dialog is
 * accepted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.DI.Infrastructure;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class DocumentRFSearchViewModel : ObservableObject
    {
        /// <summary>
        /// The bool is true when a document is chosen, and the Document is that entity; Cancel
        /// sends false and null.
        /// </summary>
        public event Action<bool, Document> RequestClose;
        private readonly IEntityEventStore _entityEventStore;
        private readonly IDocumentService _documentService;
        private readonly IMessageDialogService _messageDialogService;
        private readonly IProductTypeService _productTypeService;
        private readonly IUIThreadHelper _uiThreadHelper;
        public ICollectionView DocumentsView { get; }

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private Supplier _selectedSupplier = null;

        /// <summary>
        /// Confirm and Preview are enabled only while a document is selected, so their can-execute
        /// state is refreshed on every selection change.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        [NotifyCanExecuteChangedFor(nameof(PreviewCommand))]
        private DocumentModel? _selectedDocument = null;
        
        private List<ProductType> _productTypes = [];
        /// <summary>
        /// Each reload takes the next number from this counter; Interlocked keeps the increments
        /// distinct if reloads start close together.
        /// </summary>
        private int _documentsVersion;

        public ObservableCollection<DocumentModel> Documents { get; } = [];

        public DocumentRFSearchViewModel(Supplier? supplier = null)
        {
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            DocumentsView = CollectionViewSource.GetDefaultView(Documents);
            // Sorting is done by the view, so the list itself keeps the order the service
            // returned.
            DocumentsView.SortDescriptions.Add(new SortDescription("CreatedAt", ListSortDirection.Descending));
            // A non-null supplier here starts a reload through OnSelectedSupplierChanged as well
            // as the one in InitializeAsync; the version counter keeps whichever started last.
            SelectedSupplier = supplier;

            // Not awaited; an exception from loading is shown to the user.
            _ = InitializeAsync().ShowExceptions(_messageDialogService);
        }

        private async Task InitializeAsync()
        {
            await RefreshDataAsync();
        }

        private async Task RefreshDataAsync()
        {
            await RefreshProductTypes();
            await RefreshDocuments();
        }

        private async Task RefreshProductTypes()
        {
            _productTypes = await _productTypeService.GetAllAsync();
        }

        private async Task RefreshDocuments()
        {
            var version = Interlocked.Increment(ref _documentsVersion);
            // Only documents of the RF type in the confirmed status are requested, and the
            // supplier id is taken at the moment the reload starts.
            var filter = new DocumentFilter
            {
                DocumentTypeId = DocumentType.RFId,
                SupplierId = SelectedSupplier?.Id,
                DocumentStatusIds = [DocumentStatus.ConfirmedId]
            };

            var documents = await _documentService.GetAllAsync(filter: filter, includes: Shared.Common.Util.DocumentUtil.DocumentRFIncludes);
            // Example: a reload gets version 1 and the supplier then changes, starting version 2;
            // when 1 returns the counter reads 2, so its results are dropped.
            if (version != _documentsVersion) return;
            
            _uiThreadHelper.RunOnUIThread(() =>
            {
                // The selection is kept across reloads by id; if that document is no longer in the
                // list, the selection becomes null and Confirm and Preview turn off.
                var selectedDocumentId = SelectedDocument?.Id;
                Documents.Clear();

                foreach (var document in documents)
                {
                    Documents.Add(new DocumentModel(document));
                }

                SelectedDocument = selectedDocumentId == null
                    ? null
                    : Documents.FirstOrDefault(s => s.Id == selectedDocumentId);

                // Refresh makes the view apply the CreatedAt sort to the rebuilt list.
                DocumentsView.Refresh();
            });
        }

        [RelayCommand]
        public void SupplierSearch()
        {
            // Only active suppliers are offered, filtered by the ids of every product type loaded
            // so far.
            var supplierSearchDialog = new SupplierSearchDialog(new SupplierFilter
            {
                IsActive = true,
                ProductTypeIds = _productTypes.Select(pt => pt.Id!.Value).ToList(),
            });

            var dialogResult = supplierSearchDialog.ShowDialog();
            // The supplier is left as it was when the dialog returns null or has no Result.
            if (dialogResult == null || supplierSearchDialog.Result == null) return;

            SelectedSupplier = supplierSearchDialog.Result;
        }

        partial void OnSelectedSupplierChanged(Supplier? oldValue, Supplier? newValue)
        {
            // Not awaited, so the list reloads in the background each time the supplier changes,
            // including when it is cleared; a failure is shown to the user.
            _ = RefreshDocuments().ShowExceptions(_messageDialogService);
        }

        [RelayCommand]
        public void SupplierClear()
        {
            SelectedSupplier = null;
        }

        [RelayCommand(CanExecute = nameof(CanPreview))]
        public void Preview()
        {
            if (SelectedDocument == null) return;

            // The preview dialog gets only the document id.
            var previewDialog = new DocumentRFPreviewDialog(SelectedDocument.Id!.Value);
            var dialogResult = previewDialog.ShowDialog();
            // Only an accepted preview closes this window; a cancelled preview leaves the search
            // open.
            if (dialogResult == null || dialogResult == false) return;

            RequestClose?.Invoke(true, SelectedDocument.GetEntity());
        }

        private bool CanPreview()
        {
            if (SelectedDocument == null) return false;

            return true;
        }

        [RelayCommand]
        public void Cancel()
        {
            // Passes null as the document, so an owner must check the bool before using it.
            RequestClose?.Invoke(false, null);
        }

        [RelayCommand(CanExecute = nameof(CanConfirm))]
        public void Confirm()
        {
            if (SelectedDocument == null) return;

            RequestClose?.Invoke(true, SelectedDocument.GetEntity());
        }

        private bool CanConfirm()
        {
            if (SelectedDocument == null) return false;

            return true;
        }
    }
}
