/*
 * Backs a read-only preview of a single RF document loaded by Id with its lines, closing through
 * RequestClose with true from Ship, or false from Cancel or a failed load. Construction registers
 * a handler for document update events and starts loading without waiting: the document types are
 * read first to find the RF type for the title, then the document is fetched and wrapped in a
 * DocumentModel. Whenever an update event names the shown document, it is reloaded on the UI
 * thread. Dispose removes that handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Common.Models;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Shared.Common.Filters;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class DocumentRFPreviewViewModel : ObservableObject, IDisposable
    {
        private readonly IDocumentService _documentService;
        private readonly IDocumentTypeService _documentTypeService;
        private readonly IEntityEventStore _entityEventStore;
        private readonly ILogger<DocumentRFPreviewViewModel> _logger;
        private readonly IMessageDialogService _messageDialogService;
        private readonly IUIThreadHelper _uiThreadHelper;
        /// <summary>
        /// Kept so Dispose can unregister the handler; until then updates to the shown document
        /// keep triggering reloads.
        /// </summary>
        private readonly IDisposable _documentUpdatedRegistration;
        private DocumentType? _rfDocumentType;
        public event Action<bool>? RequestClose;

        public Window? Window { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DocumentTitle))]
        private DocumentModel documentModel = new();

        /// <summary>
        /// Recomputed whenever DocumentModel is replaced; if the RF type is not loaded, the null
        /// description concatenates as empty, giving a leading space followed by the barcode.
        /// </summary>
        public string? DocumentTitle => _rfDocumentType?.Description + " " + DocumentModel.Barcode;

        [ObservableProperty]
        private bool isProductPackagingColumnVisible;

        public DocumentRFPreviewViewModel(Guid documentId)
        {
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _logger = ServiceLocator.GetRequiredService<ILogger<DocumentRFPreviewViewModel>>();
            _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            _documentUpdatedRegistration = _entityEventStore.RegisterHandler<EntityUpdatedEvent<Document, Guid>>(async evt =>
            {
                // Events for other documents are ignored, as are all events while DocumentModel
                // has no Id.
                if (DocumentModel.Id == null || evt.EntityId != DocumentModel.Id) return;
                await _uiThreadHelper.RunOnUIThreadAsync(async () =>
                {
                    await LoadDocumentAsync((Guid)DocumentModel.Id);
                });
            });

            // Not awaited; InitializeAsync catches its own exceptions, so failures surface as a
            // dialog and a close request instead of escaping.
            InitializeAsync(documentId);
        }

        private async Task InitializeAsync(Guid documentId)
        {
            try
            {
                // RefreshData runs first so the RF type is known when LoadDocumentAsync assigns
                // DocumentModel, which is when the title is recomputed.
                await RefreshData();
                await LoadDocumentAsync(documentId);
            }
            catch (Exception ex)
            {
                // Any failure from loading types or the document ends here: logged, shown to the
                // user, then the window is asked to close with false.
                _logger.LogError(ex, nameof(InitializeAsync));
                _messageDialogService.Show(ex.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.Warning);
                RequestClose?.Invoke(false);
            }
        }

        /// <summary>
        /// Carrega os dados auxiliares
        /// </summary>
        protected async Task RefreshData()
        {
            var documentTypes = await _documentTypeService.GetAllAsync();
            // First throws when no type has code "RF", which the caller's catch turns into an
            // error dialog and a close request.
            _rfDocumentType = documentTypes.First(t => t.Code == "RF");
        }

        public async Task LoadDocumentAsync(Guid documentId)
        {
            // A missing document or one without lines is treated as an error rather than shown
            // empty.
            var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentRFIncludes)
                ?? throw new Exception("Documento não encontrado");

            if (document.DocumentLines == null)
                throw new Exception("Documento sem linhas");

            DocumentModel = new DocumentModel(document);
            // The packaging column shows when at least one line's product type code is
            // "packagedegg"; an empty line list hides it.
            IsProductPackagingColumnVisible = DocumentModel.DocumentLines.Any(dl => dl.Product?.ProductType?.Code == "packagedegg");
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
        /// Disposing the registration stops reloads from update events.
        /// </summary>
        public void Dispose() => _documentUpdatedRegistration.Dispose();
    }
}
