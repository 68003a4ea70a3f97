/*
 * Backs a WPF form that records a receipt of raw eggs from a supplier and saves it as a single
 * document. On construction it starts loading the reference data the saved document will carry,
 * which is a document status, a type and a series. It then fills the location and supplier lists
 * on the UI thread. The user picks a supplier through a search dialog, a destination location, a
 * date and the supplier's document reference, and builds lines by choosing raw-egg products. Save
 * first runs Validate, which stops at the first failing check with an error dialog, then copies
 * the lines into a new Document numbered from 1 and hands it to the document service.
 */
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using Shared.Common.Entities;
using Shared.Common.Extensions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Events.Eventing;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Events;

namespace Shared.Client.Wpf.ViewModels
{
    public partial class EggReceiptViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
            
        #region Properties
        /// <summary>
        /// Receipt date, defaulting to today; Validate compares only its date part with the last
        /// saved document of the same type and series.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        DateTime _date = DateTime.Today;

        /// <summary>
        /// Supplier's own reference for the delivery; Validate rejects it when it is empty or
        /// whitespace.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        string _supplierDocumentReference = String.Empty;

        /// <summary>
        /// Filled by RefreshLocations, which changes it only inside RunOnUIThreadAsync.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        System.Collections.ObjectModel.ObservableCollection<Shared.Common.Entities.Location> _locations = new System.Collections.ObjectModel.ObservableCollection<Shared.Common.Entities.Location>();

        /// <summary>
        /// Destination location; RefreshLocations keeps it by Id across reloads, and Validate
        /// requires it before saving.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        Shared.Common.Entities.Location _selectedLocation;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        System.Collections.ObjectModel.ObservableCollection<Shared.Common.Entities.Supplier> _suppliers = new System.Collections.ObjectModel.ObservableCollection<Shared.Common.Entities.Supplier>();

        /// <summary>
        /// Set by the search dialog or cleared by SupplierClear; RefreshSuppliers reselects it by
        /// Id after reloading.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        Shared.Common.Entities.Supplier _selectedSupplier;

        /// <summary>
        /// Lines being built in the grid; they hold full Product and UOM objects, and Save copies
        /// only their ids and quantities into new lines.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        System.Collections.ObjectModel.ObservableCollection<Shared.Common.Entities.DocumentLine> _items = new System.Collections.ObjectModel.ObservableCollection<Shared.Common.Entities.DocumentLine>();

        /// <summary>
        /// Each change makes EditLine and DeleteLine re-check CanEditLine and CanDeleteLine, so
        /// both commands are enabled only while a line is selected.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(EditLineCommand))]
        [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(DeleteLineCommand))]
        Shared.Common.Entities.DocumentLine _selectedItem;

        #endregion
        #region Services

        #region DocumentService

        readonly IDocumentService _documentService;

        #endregion DocumentService

        #region DocumentStatusService

        readonly IDocumentStatusService _documentStatusService;

        #endregion DocumentStatusService

        #region DocumentTypeService

        readonly IDocumentTypeService _documentTypeService;

        #endregion DocumentTypeService

        #region LocationService

        readonly ILocationService _locationService;

        #endregion LocationService

        #region MessageDialogService

        readonly IMessageDialogService _messageDialogService;

        #endregion MessageDialogService

        #region ProductService

        readonly IProductService _productService;

        #endregion ProductService

        #region SeriesService

        readonly ISeriesService _seriesService;

        #endregion SeriesService

        #region SupplierService

        readonly ISupplierService _supplierService;

        #endregion SupplierService

        #region TerminalService

        readonly ITerminalService _terminalService;

        #endregion TerminalService

        #region UOMService

        readonly IUOMService _uomService;

        #endregion UOMService

        readonly IEntityEventStore _entityEventStore;

        readonly IUIThreadHelper _uiThreadHelper;
        #endregion Services
        #region Local Variables

        /// <summary>
        /// Loaded once by InitializeAsync; _closedDocumentStatus is the entry whose Code is
        /// "finished" and becomes the status of every saved receipt.
        /// </summary>
        private List<DocumentStatus> _documentStatuses;
        private DocumentStatus _closedDocumentStatus;

        /// <summary>
        /// Type and series stamped on the saved document and used by Validate to look up the last
        /// document date; they stay null if initialization fails before reaching them.
        /// </summary>
        private DocumentType _documentType;
        private Series _series;

        #endregion Local Variables
        #region Constructors

        public EggReceiptViewModel(IDocumentService documentService,
            IDocumentStatusService documentStatusService,
            IDocumentTypeService documentTypeService,
            ILocationService locationService,
            IMessageDialogService messageDialogService,
            IProductService productService, 
            ISeriesService seriesService,
            ISupplierService supplierService,
            ITerminalService terminalService,
            IUOMService uomService,
            IEntityEventStore entityEventStore,
            IUIThreadHelper uiThreadHelper)
        {
            _documentService = documentService;
            _documentStatusService = documentStatusService;
            _documentTypeService = documentTypeService;
            _locationService = locationService;
            _messageDialogService = messageDialogService;
            _productService = productService;
            _seriesService = seriesService;
            _supplierService = supplierService;
            _terminalService = terminalService;
            _uomService = uomService;
            _entityEventStore = entityEventStore;
            _uiThreadHelper = uiThreadHelper;
            // Started without awaiting, so the constructor returns before the data has loaded;
            // errors are caught inside and reported by dialog.
            InitializeAsync();

        }

        #endregion Constructors
        #region Commands

        [RelayCommand]
        private void SupplierClear()
        {
            SelectedSupplier = null;
        }

        [RelayCommand]
        private void SupplierSearch()
        {
            // Only active suppliers that supply eggs are offered.
            var dialog =
                new SupplierSearchDialog(new SupplierFilter()
                {
                    IsActive = true,
                    SuppliesEggs = true

                }, false, false);

            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves the
            // current supplier untouched.
            if (result == true)
            {
                SelectedSupplier = dialog.Result;
            }
        }

        #endregion Commands
        #region Methods

        private async Task InitializeAsync()
        {
            try
            {
                #region Fetch Db Data

                _documentStatuses = await _documentStatusService.GetAllAsync();
                // First throws when no status has this code; the catch below then shows the
                // message and the later steps never run.
                _closedDocumentStatus = _documentStatuses.First(ds => ds.Code == "finished");

                var documentTypes =
                    await _documentTypeService.GetAllAsync();
                _documentType = documentTypes.First(d => d.Code == "RM");

                var allSeries = await _seriesService.GetAllAsync();

                // The first series returned is used for every receipt, so which one that is
                // depends on the order the service gives.
                _series = allSeries.First();

                #endregion Fetch Db Data

                // Reached only after all reference data above loaded, since any exception jumps
                // straight to the catch.
                await RefreshDataAsync();
            }
            catch (Exception ex)
            {
                _messageDialogService.Show(ex.Message, "Erro - SupplierReceiptViewModel.LoadDataAsync");
            }
        }

        protected async Task RefreshDataAsync()
        {
            // Both lists reload concurrently; each reload moves its own work onto the UI thread.
            await Task.WhenAll([
                RefreshLocations(),
                RefreshSuppliers()
            ]);
        }

        protected async Task RefreshLocations()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var data = await _locationService.GetAllAsync();
                // The Id is taken before the list is rebuilt so the same location can be chosen
                // again from the newly loaded objects.
                var selectedLocationId = this.SelectedLocation?.Id;

                Locations.Clear();

                foreach (var item in data)
                {
                    Locations.Add(item);

                }

                // Reset first so that a location missing from the new data ends with nothing
                // selected; for example, a selected Id 7 that the service no longer returns leaves
                // SelectedLocation null.
                SelectedLocation = null;

                if (selectedLocationId != null)
                {
                    SelectedLocation = data.FirstOrDefault(p => p.Id == selectedLocationId);
                }
            });
        }

        protected async Task RefreshSuppliers()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                var data = await _supplierService.GetAllAsync();
                // Same keep-by-Id pattern as RefreshLocations, applied to the supplier.
                var selectedSupplierId = this.SelectedSupplier?.Id;

                Suppliers.Clear();

                foreach (var item in data)
                {
                    Suppliers.Add(item);

                }

                SelectedSupplier = null;

                if (selectedSupplierId != null)
                {
                    SelectedSupplier = data.FirstOrDefault(p => p.Id == selectedSupplierId);
                }
            });
        }
        #endregion Methods
        #region Commands

        [RelayCommand]
        public async Task AddLine()
        {
            var product = SearchEggProduct();
            // A cancelled search adds nothing.
            if (product == null) return;

            // A new line is one of the chosen product in its base unit; its quantity is typed in the grid.
            var line = NewLine(product, 1);
            this.Items.Add(line);
            this.SelectedItem = line;
        }

        [RelayCommand(CanExecute = nameof(CanEditLine))]
        public async Task EditLine()
        {
            // Captured before the dialog opens, so the line replaced is the one selected when the
            // command started.
            var item = this.SelectedItem;
            var product = SearchEggProduct();
            if (product == null) return;

            // The line is replaced, keeping its quantity, so the grid shows the new product.
            var line = NewLine(product, item.Quantity);
            // IndexOf finds the line by reference; assigning by index raises a replace
            // notification so the grid updates that row in place.
            this.Items[this.Items.IndexOf(item)] = line;
            this.SelectedItem = line;
        }

        private static Product? SearchEggProduct()
        {
            // Only products of the raw-egg product type can be picked; a cancelled dialog yields
            // null.
            var dialog = new ProductSearchDialog(new ProductFilter { ProductTypeIds = [ProductType.RawEggId] });
            return dialog.ShowDialog() == true ? dialog.Result : null;
        }

        /// <summary>
        /// UOMId is null when the product has no UOM.
        /// </summary>
        private static DocumentLine NewLine(Product product, decimal quantity) => new()
        {
            Product = product,
            ProductId = product.Id,
            UOM = product.UOM,
            UOMId = product.UOM?.Id,
            Quantity = quantity,
        };

        public bool CanEditLine()
        {
            return this.SelectedItem != null;
        }

        [RelayCommand(CanExecute = nameof(CanDeleteLine))]
        public async Task DeleteLine()
        {
            // Guards a direct call, since the command is already disabled when nothing is
            // selected.
            if (this.SelectedItem == null) return;

            var result = _messageDialogService.Show("Tem a certeza que quer apagar esta linha?", "Confirmação",
                MessageDialogButton.YesNo,
                MessageDialogIcon.Warning);

            // Any answer other than Yes keeps the line.
            if (result != MessageDialogResult.Yes) return;

            this.Items.Remove(SelectedItem);
            await Task.CompletedTask;
        }

        public bool CanDeleteLine()
        {
            return this.SelectedItem != null;
        }


        private async Task<bool> Validate()
        {
            // Checks run in this order and the first failure shows its own message and returns
            // false, so the user sees one error at a time.
            if (string.IsNullOrWhiteSpace(this.SupplierDocumentReference))
            {
                _messageDialogService.Show("Documento Fornecedor inválido ou vazio", "Erro Validação",
                    MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return false;
            }

            if (this.SelectedSupplier == null)
            {
                _messageDialogService.Show("Fornecedor inválido ou vazio", "Erro Validação", MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return false;
            }

            if (this.SelectedLocation == null)
            {
                _messageDialogService.Show("Local de Destino inválido ou vazio", "Erro Validação",
                    MessageDialogButton.OK, MessageDialogIcon.Error);
                return false;
            }


            if (this.Items.Count == 0)
            {
                _messageDialogService.Show("Sem linhas", "Erro Validação", MessageDialogButton.OK,
                    MessageDialogIcon.Error);
                return false;
            }

            // Asked only after the local checks pass, because it queries the document service.
            var lastDocumentDate = await _documentService.GetLastDateAsync(this._documentType.Id, this._series.Id);

            if (lastDocumentDate != null)
            {
                // Only date parts count: if the last document is dated day D at 15:00, a receipt
                // dated D still passes, while D minus one day fails. With no previous document the
                // date is not checked at all.
                if (this.Date.Date < lastDocumentDate.Value.Date)
                {
                    _messageDialogService.Show("Data inferior à data do último documento", "Erro Validação", MessageDialogButton.OK,
                        MessageDialogIcon.Error);
                    return false;
                }
            }

            return true;

        }


        [RelayCommand]
        public async Task Save()
        {
            var isValid = await Validate();
            if (! isValid) return;
                
            // The status is always the "finished" one loaded at start-up, together with the fixed
            // type and series.
            var document = new Document
            {
                DocumentTypeId = this._documentType.Id,
                DocumentStatusId = this._closedDocumentStatus.Id,
                SeriesId = this._series.Id,
                Date = this.Date,
                SupplierDocumentReference = this.SupplierDocumentReference,

                SupplierId = this.SelectedSupplier?.Id,
                DestinationLocationId = this.SelectedLocation?.Id,
                DocumentLines = [],
            };

            var lineNumber = 1;
            foreach (var item in this.Items)
            {
                var line = new DocumentLine()
                {
                    LineNumber = lineNumber,
                    ProductId = item.Product.Id,
                    UOMId = item.UOM.Id,
                    Quantity = item.Quantity,
                };

                document.DocumentLines.Add(line);

                lineNumber++;
            }

            // The success dialog appears only after this completes, and the form keeps its values
            // afterwards.
            await this._documentService.SaveDocumentAsync(document);

            this._messageDialogService.Show("Documento criado", "Sucesso", MessageDialogButton.OK, MessageDialogIcon.Information);

        }

        #endregion Commands
    }
}
