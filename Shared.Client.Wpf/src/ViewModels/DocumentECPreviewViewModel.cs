/*
 * Shows a read-only preview of one document of the "EX" type and keeps it current while the window
 * is open. The constructor resolves its services, subscribes to document-update events and starts
 * loading without awaiting it. Loading first finds the "EX" type for the title, then fetches the
 * document, wraps it in a model and fills in each line's fulfilled quantity. Any failure during
 * that first load is logged and shown, and the window is asked to close. Ship and Cancel only
 * raise RequestClose, and Dispose ends the event subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;
using System.Windows;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class DocumentECPreviewViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Replacing the model also raises a change for DocumentTitle, which is how the title picks
        /// up a newly loaded barcode.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DocumentTitle))]
        private DocumentModel _documentModel = new();

        [ObservableProperty]
        private bool _isProductPackagingColumnVisible = false;

        public Window Window { get; set; }
        private readonly IDocumentService _documentService;
        private readonly IDocumentTypeService _documentTypeService;
        private readonly IEntityEventStore _entityEventStore;
        private readonly ILogger<DocumentECPreviewViewModel> _logger;
        private readonly IMessageDialogService _messageDialogService;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IDisposable _documentUpdatedRegistration;
        private DocumentType _exDocumentType;
        /// <summary>
        /// Raised with true by Ship and with false by Cancel or by a failed first load; the owner
        /// decides what each one means.
        /// </summary>
        public event Action<bool> RequestClose;

        public DocumentECPreviewViewModel(Guid documentId)
        {
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _logger = ServiceLocator.GetRequiredService<ILogger<DocumentECPreviewViewModel>>();
            _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            // Another part of the program updating this same document causes a full reload, so
            // lines and fulfilled quantities stay in step with it.
            _documentUpdatedRegistration = _entityEventStore.RegisterHandler<EntityUpdatedEvent<Document, Guid>>(async (evt) =>
            {
                // Events that arrive before any document is loaded, or that are for other
                // documents, are ignored.
                if (DocumentModel.Id == null || DocumentModel.Id != evt.EntityId) return;

                await _uiThreadHelper.RunOnUIThreadAsync(async () =>
                {
                    await LoadDocumentAsync(DocumentModel.Id.Value);
                });
            });

            // Not awaited, so the constructor returns at once; errors are caught inside
            // InitializeAsync rather than here.
            InitializeAsync(documentId);
        }

        private async Task InitializeAsync(Guid documentId)
        {
            try
            {
                // This runs before the document load because DocumentTitle reads _exDocumentType,
                // and only a change of DocumentModel tells the view to read the title again.
                await RefreshData();
                await LoadDocumentAsync(documentId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(InitializeAsync));
                _messageDialogService.Show(ex.Message, "Erro interno");
                RequestClose?.Invoke(false);
            }
        }

        protected async Task RefreshData()
        {
            var types = await _documentTypeService.GetAllAsync();
            // First throws when no type has code "EX", and InitializeAsync turns that into an
            // error message and a close.
            _exDocumentType = types.First(t => t.Code == "EX");
        }

        public string DocumentTitle
        {
            // The null-conditional lets the title show just the barcode while the type is still
            // loading.
            get { return $"{_exDocumentType?.Description} {DocumentModel.Barcode}"; }
        }

        public async Task LoadDocumentAsync(Guid documentId)
        {
            var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentEXIncludes)
                ?? throw new Exception("Documento não encontrado");

            if (document.DocumentLines == null)
                throw new Exception("Documento sem linhas");

            DocumentModel = new DocumentModel(document);
            // The column is shown when at least one line's product has type code "packagedegg";
            // lines without a product or product type count as false.
            IsProductPackagingColumnVisible = DocumentModel.DocumentLines.Any(dl => dl.Product?.ProductType?.Code == "packagedegg");
            await RefreshFulfilledQuantitiesAsync();
        }

        protected async Task RefreshFulfilledQuantitiesAsync()
        {
            // Nothing to query until a document with an id is loaded.
            if (DocumentModel?.Id == null) return;

            // The service takes a list of document ids and returns quantities keyed by line id;
            // only this document's id is sent.
            var quantities = await _documentService.GetFulfilledQuantitiesAsync([DocumentModel.Id.Value]);

            // Lines are changed on the UI thread because their properties are bound to the view.
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                foreach (var dl in DocumentModel.DocumentLines)
                {
                    // Example: with quantities {A: 5} and lines A, B and one without an id, A
                    // becomes 5 and the other two become 0.
                    if (dl.Id == null)
                    {
                        dl.FulfilledQuantity = 0;
                        continue;
                    }
                    if (!quantities.TryGetValue(dl.Id.Value, out var fulfilledQuantity))
                    {
                        dl.FulfilledQuantity = 0;
                        continue;
                    }

                    dl.FulfilledQuantity = fulfilledQuantity;
                }
            });
        }

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke(false);
        }

        [RelayCommand]
        public void Ship()
        {
            RequestClose?.Invoke(true);
        }

        /// <summary>
        /// Ends the subscription so that updates no longer reload this model once the window is
        /// gone.
        /// </summary>
        public void Dispose() => _documentUpdatedRegistration.Dispose();
    }
}
