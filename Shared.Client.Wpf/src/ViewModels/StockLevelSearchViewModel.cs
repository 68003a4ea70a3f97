/*
 * Lets the user pick an in-stock StockLevel and reports the choice through RequestClose. The
 * constructor starts InitializeAsync, which loads product types when ShowProductTypeFilter is set
 * and then stock levels. A new SelectedProductType reloads stock. Each load builds its query from
 * a clone of the base filter and fills the bound collections on the UI thread. Cancel, Confirm and
 * GridDoubleClick end the dialog through RequestClose.
 */
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.ValueObjects;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;
using System.Collections.ObjectModel;

namespace Shared.Client.Wpf.ViewModels {
    public partial class StockLevelSearchViewModel : ObservableObject {

        private readonly IInventoryService _inventoryService;

        private readonly IMessageDialogService _messageDialogService;

        private readonly IProductTypeService _productTypeService;

        private readonly IUIThreadHelper _uiThreadHelper;

        /// <summary>
        /// Base query given by the caller, never null after the constructor; every load starts from
        /// a fresh GetClone of it.
        /// </summary>
        private readonly InventoryFilter _filter;

        #region Properties & Commands

        /// <summary>
        /// Este evento é usado para solicitar o fechamento da janela.
        /// O primeiro parâmetro é um booleano que indica se a operação foi confirmada (true) ou cancelada (false).
        /// O segundo parâmetro é o StockLevel selecionado, caso a operação tenha sido confirmada.
        /// </summary>
        public event Action<bool, StockLevel> RequestClose;

        public ObservableCollection<ProductType> ProductTypes { get; } = [];

        public ObservableCollection<StockLevel> StockLevels { get; } = [];

        /// <summary>
        /// Set once in the constructor; when false, product types are not loaded and
        /// SelectedProductType has no effect on the query.
        /// </summary>
        [ObservableProperty]
        public partial bool ShowProductTypeFilter { get; set; } = false;

        [ObservableProperty]
        public partial string SearchQuery { get; set; } = string.Empty;

        [ObservableProperty]
        public partial ProductType SelectedProductType { get; set; }

        /// <summary>
        /// Each change of the selected type reloads stock with that type as the only filter. Errors
        /// are shown and the grid is emptied, so no rows of the previous type stay to confirm.
        /// </summary>
        async partial void OnSelectedProductTypeChanged(ProductType oldValue, ProductType newValue) {
            IsBusy = true;
            try {
                await RefreshStockLevelsAsync();
            }
            catch (Exception ex) {
                StockLevels.Clear();
                _messageDialogService.ShowError(ex.Message, "Erro");
            }
            finally {
                IsBusy = false;
            }
        }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        public partial StockLevel SelectedItem { get; set; }

        /// <summary>
        /// These column flags are recomputed from the current rows on each read; a row with a null
        /// Lot counts as false. They only refresh in the view because RefreshStockLevelsAsync
        /// raises their change notifications.
        /// </summary>
        public bool ShowBestBeforeDateColumn => StockLevels.Any(sl => sl.Lot?.HasBestBeforeDate == true);

        public bool ShowEggProducerCodeColumn => StockLevels.Any(sl => sl.Lot?.HasEggProducerCode == true);

        public bool ShowLayDateColumn => StockLevels.Any(sl => sl.Lot?.HasLayDate == true);

        public bool ShowProductionDateColumn => StockLevels.Any(sl => sl.Lot?.HasProductionDate == true);

        [ObservableProperty]
        public partial bool IsBusy { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// A null filter is replaced by an empty InventoryFilter, so later code can clone and read
        /// it without null checks.
        /// </summary>
        public StockLevelSearchViewModel(InventoryFilter filter, bool showProductTypeFilter = false) {
            _inventoryService = ServiceLocator.GetRequiredService<IInventoryService>();
            _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
            _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _filter = filter ?? new InventoryFilter();

            ShowProductTypeFilter = showProductTypeFilter;

            // Not awaited: the constructor returns at once and InitializeAsync catches its own
            // errors, so nothing escapes from this task.
            _ = InitializeAsync();
        }

        #endregion

        #region Methods

        private async Task InitializeAsync() {
            IsBusy = true;
            try {
                await RefreshDataAsync();
            }
            catch (Exception ex) {
                _messageDialogService.ShowError("Erro ao inicializar: " + ex.Message, "Erro interno");
                // A failed first load reports the error and asks the view to close as cancelled,
                // with no selection.
                RequestClose?.Invoke(false, null);
            }
            finally {
                IsBusy = false;
            }
        }

        private async Task RefreshDataAsync() {
            // Product types go first, so the type list is filled before the stock grid.
            if (ShowProductTypeFilter) {
                await RefreshProductTypesAsync();
            }

            await RefreshStockLevelsAsync();
        }

        private async Task RefreshProductTypesAsync() {
            var productTypes = await _productTypeService.GetAllAsync(null, false);

            // A null ProductTypeIds means no restriction, so every type is offered; otherwise only
            // the listed ids stay. For example, with ids {2, 5}, only types 2 and 5 appear.
            if (_filter != null && _filter.ProductTypeIds != null) {
                productTypes = [.. productTypes.Where(pt => _filter.ProductTypeIds.Contains(pt.Id.Value))];
            }

            // The ObservableCollection is bound to the view, so it is changed only on the UI
            // thread.
            await _uiThreadHelper.RunOnUIThreadAsync(async () => {
                ProductTypes.Clear();
                foreach (var pt in productTypes) {
                    ProductTypes.Add(pt);
                }
            });
        }

        private async Task RefreshStockLevelsAsync() {
            var finalFilter = _filter.GetClone();

            // The selected type replaces any ProductTypeIds on the clone, narrowing the query to
            // one type. With no selection, the base filter's own ids apply.
            if (ShowProductTypeFilter && SelectedProductType != null) {
                finalFilter.ProductTypeIds = [SelectedProductType.Id.Value];
            }

            var stockLevels = await _inventoryService.GetStockLevelsAsync(finalFilter, true, true);

            await _uiThreadHelper.RunOnUIThreadAsync(async () => {
                // Filtra apenas os que têm estoque disponível
                stockLevels = [.. stockLevels.Where(sl => sl.Available > 0)];

                StockLevels.Clear();
                foreach (var sl in stockLevels) {
                    StockLevels.Add(sl);
                }

                // Rows have just changed, so the computed column flags are announced again for the
                // bindings.
                OnPropertyChanged(nameof(ShowBestBeforeDateColumn));
                OnPropertyChanged(nameof(ShowEggProducerCodeColumn));
                OnPropertyChanged(nameof(ShowLayDateColumn));
                OnPropertyChanged(nameof(ShowProductionDateColumn));
            });
        }

        [RelayCommand]
        public void Cancel() {
            RequestClose?.Invoke(false, null);
        }

        [RelayCommand(CanExecute = nameof(CanConfirm))]
        public void Confirm() {
            // Guards direct calls; through the command, CanConfirm already blocks a null
            // selection.
            if (SelectedItem == null) {
                return;
            }
            RequestClose?.Invoke(true, SelectedItem);
        }

        /// <summary>
        /// Re-evaluated on each SelectedItem change through NotifyCanExecuteChangedFor.
        /// </summary>
        protected bool CanConfirm() {
            return SelectedItem != null;
        }

        [RelayCommand]
        public void GridDoubleClick(StockLevel selectedItem) {
            // Uses the row passed in by the view rather than SelectedItem, and skips the
            // CanConfirm check.
            RequestClose?.Invoke(true, selectedItem);
        }

        #endregion
    }
}
