/*
 * Backs a dialog for choosing a confirmed EC-type document, optionally narrowed to one customer,
 * and reports the choice through RequestClose. Changing SelectedCustomer, whether from the
 * constructor, the customer search dialog or the clear command, triggers a refetch that rebuilds
 * Documents, shown newest first through DocumentsView. A version counter lets only the latest
 * fetch replace the list, and the selected document is kept by Id across reloads. Preview and
 * Confirm are enabled only while a document is selected and close with that document's entity;
 * Cancel closes with false and null.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Models;
using Shared.Common.Interfaces;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Util;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class DocumentECSearchViewModel : ObservableObject
    {
        private readonly ICustomerService _customerService;
        private readonly IEntityEventStore _entityEventStore;
        private readonly IDocumentService _documentService;
        private readonly IMessageDialogService _messageDialogService;
        private readonly IUIThreadHelper _uiThreadHelper;
        /// <summary>
        /// Incremented at the start of each fetch; a fetch whose number no longer matches when its
        /// results arrive has been superseded and discards them.
        /// </summary>
        private int _documentsVersion;
        /// <summary>
        /// Raised with false and null on cancel, or with true and the selected document's entity on
        /// confirm or an accepted preview.
        /// </summary>
        public event Action<bool, Document?>? RequestClose;

        public ObservableCollection<DocumentModel> Documents { get; } = [];
        public ObservableCollection<Customer> Customers { get; } = [];
        public ICollectionView DocumentsView { get; }

        [ObservableProperty]
        private string searchQuery = string.Empty;

        [ObservableProperty]
        private Customer? selectedCustomer;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PreviewCommand))]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        private DocumentModel? selectedDocument;

        public DocumentECSearchViewModel(Customer? customer = null)
        {
            _customerService = ServiceLocator.GetRequiredService<ICustomerService>();
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
            _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

            // The default view wraps Documents so the sort applies without reordering the
            // collection itself.
            DocumentsView = CollectionViewSource.GetDefaultView(Documents);
            DocumentsView.SortDescriptions.Add(new SortDescription(nameof(Document.CreatedAt), ListSortDirection.Descending));

            // The generated setter runs OnSelectedCustomerChanged only when the value differs, so
            // a null customer starts no fetch here, while a non-null one does; the fetch from
            // InitializeAsync below bumps the version again, so the first result is dropped if it
            // is still pending.
            SelectedCustomer = customer;

            // Not awaited: the constructor returns before documents load, and any exception is
            // shown in a message dialog.
            _ = InitializeAsync().ShowExceptions(_messageDialogService);
        }

        private async Task InitializeAsync()
        {
            await RefreshDataAsync();
        }

        private async Task RefreshDataAsync()
        {
            await RefreshDocuments();
        }

        private async Task RefreshDocuments()
        {
            // Example: a fetch takes version 1, the customer then changes and a second fetch takes
            // version 2; when the first returns, 1 differs from 2 and its results are dropped.
            var version = Interlocked.Increment(ref _documentsVersion);
            // Each document is loaded with its customer, delivery address and status.
            var includes = new[] { nameof(Customer), nameof(Document.DeliveryCustomerAddress), nameof(Document.DocumentStatus) };
            // CustomerId takes the selected customer's Id, or null when none is selected.
            var filter = new DocumentFilter
            {
                DocumentTypeId = DocumentType.ECId,
                CustomerId = SelectedCustomer?.Id,
                DocumentStatusIds = [DocumentStatus.ConfirmedId]
            };

            var documents = await _documentService.GetAllAsync(filter: filter, includes: includes);
            if (version != _documentsVersion) return;
            _uiThreadHelper.RunOnUIThread(() =>
            {
                // Captured before Clear, since clearing removes the selected item; the new item
                // with the same Id is reselected, or nothing if it is gone, which also disables
                // Preview and Confirm.
                var selectedDocumentId = SelectedDocument?.Id;

                Documents.Clear();
                foreach (var document in documents)
                {
                    Documents.Add(new DocumentModel(document));
                }

                SelectedDocument = selectedDocumentId == null ? null : Documents.FirstOrDefault(s => s.Id == selectedDocumentId);
                // Forces the view to re-evaluate its CreatedAt sort over the rebuilt list.
                DocumentsView.Refresh();
            });
        }

        partial void OnSelectedCustomerChanged(Customer? oldValue, Customer? newValue)
        {
            // Fire-and-forget: any exception from the fetch is shown to the user.
            _ = RefreshDocuments().ShowExceptions(_messageDialogService);
        }


        [RelayCommand]
        public void CustomerSearch()
        {
            // The dialog is given a filter for active customers only.
            var searchCustomersDialog = new CustomerSearchDialog(new CustomerFilter
            {
                IsActive = true,
            }, null, true);

            // Only a null dialog result or a null Result leaves the current customer; otherwise
            // the assignment triggers a new fetch.
            if (searchCustomersDialog.ShowDialog() == null || searchCustomersDialog.Result == null) return;
            SelectedCustomer = searchCustomersDialog.Result;
        }

        [RelayCommand]
        public void CustomerClear()
        {
            SelectedCustomer = null;
        }

        [RelayCommand]
        public void Cancel()
        {
            RequestClose?.Invoke(false, null);
        }

        [RelayCommand(CanExecute = nameof(CanPreview))]
        public void Preview()
        {
            if (SelectedDocument == null) return;

            // Requires the selected document to have an Id; casting a null Id to Guid throws.
            var previewDialog = new DocumentECPreviewDialog((Guid)SelectedDocument.Id!);
            var dialogResult = previewDialog.ShowDialog();

            // A false or null preview result keeps this dialog open; only an accepted preview
            // returns the document.
            if (dialogResult != true) return;

            RequestClose?.Invoke(true, SelectedDocument.GetEntity());
        }

        /// <summary>
        /// Re-evaluated whenever SelectedDocument changes, through the NotifyCanExecuteChangedFor
        /// attributes on that field.
        /// </summary>
        private bool CanPreview()
        {
            if (SelectedDocument == null) return false;
            return true;
        }

        [RelayCommand(CanExecute = nameof(CanConfirm))]
        public void Confirm()
        {
            if (SelectedDocument == null) return;
            RequestClose?.Invoke(true, SelectedDocument.GetEntity());
        }

        /// <summary>
        /// Same rule as CanPreview: any selected document can be confirmed.
        /// </summary>
        private bool CanConfirm()
        {
            if (SelectedDocument == null) return false;
            return true;
        }

    }
}
