/*
 * Runs a paged product picker dialog that is its own binding source. The constructor resolves
 * services and starts InitializeAsync, which loads the product-type options and then the first
 * page. Each filter change, page command, search or product-change event leads to
 * RefreshItemsAsync. That method builds a filter from the caller's filter plus the current
 * toggles, may narrow it by outstanding order demand, fetches one page of products with their
 * stock, and refills Items on the UI thread. Confirming stores the selected product in Result and
 * closes the dialog.
 */
namespace Shared.Client.Wpf.TerminalDialogs
{
    using CloneExtensions;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using Shared.Common;
    using Shared.Common.Entities;
    using Shared.Common.Filters;
    using Shared.Common.Interfaces;
    using Shared.Common.Models;
    using Shared.Common.Util;
    using Shared.Events.Events;
    using Shared.Events.Interfaces;
    using Shared.Ui.Interfaces;
    using Shared.Wpf.Components;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ProductSearchDialog.xaml
    /// </summary>
    [ObservableObject]
    public partial class ProductSearchDialog : TerminalDialog
    {
        /// <summary>
        /// Holds the rows of the current page only; each refresh clears and refills it on the UI
        /// thread.
        /// </summary>
        public ObservableCollection<ProductModel> Items { get; } = new ObservableCollection<ProductModel>();
        /// <summary>
        /// After RefreshProductTypes runs, the first entry is the 'all types' option with a null
        /// Item, followed by one entry per permitted type.
        /// </summary>
        public ObservableCollection<Option<ProductType>> ProductTypeOptions { get; } = [];
        /// <summary>
        /// Set only by Confirm, to the entity of the selected row; it stays null when the dialog is
        /// closed any other way.
        /// </summary>
        public Product Result;
        private readonly IDocumentService _documentService;
        private readonly IEntityEventStore _entityEventStore;
        private readonly IInventoryService _inventoryService;
        private readonly IProductTypeService _productTypeService;
        private readonly IProductService _productService;
        private readonly IUIThreadHelper _uiThreadHelper;
        /// <summary>
        /// Filter given by the caller, possibly null. Each query works on a clone of it, and its
        /// ProductTypeIds also limit which types are offered as options.
        /// </summary>
        private readonly ProductFilter _productFilter;

        /// <summary>
        /// One-based page number. GoLast sets it to -1, and every successful refresh overwrites it
        /// with the page the service reports.
        /// </summary>
        [ObservableProperty]
        private int currentPage = 1;

        [ObservableProperty]
        private int totalPages = 1;

        [ObservableProperty]
        private int pageSize = 250;

        [ObservableProperty]
        private string searchQuery = string.Empty;

        [ObservableProperty]
        private ProductModel? selectedItem;

        /// <summary>
        /// Changing it resets to page one, reloads, and re-evaluates whether the clear command is
        /// available.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ClearProductTypeOptionCommand))]
        private Option<ProductType>? selectedProductTypeOption;

        [ObservableProperty]
        private bool showHasStockFilter;

        /// <summary>
        /// When false, no stock restriction is sent (HasStock null); it does not restrict the list
        /// to products without stock.
        /// </summary>
        [ObservableProperty]
        private bool hasStock;

        [ObservableProperty]
        private bool showHasOutstandingOrdersFilter;

        /// <summary>
        /// Initialised from the outstanding-orders option. While true, each refresh loads order
        /// demand to fill the column even when the filter itself is off.
        /// </summary>
        [ObservableProperty]
        private bool showHasOutstandingOrdersColumn;

        [ObservableProperty]
        private bool hasOutstandingOrders;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StockColumnLabel))]
        private Location? stockLocation;

        [ObservableProperty]
        private bool isBusy;

        /// <summary>
        /// For a location with code A1 the header reads 'Stock Arm. (A1)'.
        /// </summary>
        public string StockColumnLabel => StockLocation != null
            ? $"Stock Arm. ({StockLocation.Code})"
            : "Stock Atual";

        public bool ShowEggProductionSystemColumn
        {
            // True only when the caller's filter names exactly one product type and that type is
            // graded eggs. It reads the constructor filter, not the current type selection, and
            // raises no change notification.
            get
            {
                if (_productFilter?.ProductTypeIds != null)
                {
                    if (_productFilter?.ProductTypeIds.Count == 1)
                    {
                        return _productFilter.ProductTypeIds.First() == ProductType.GradedEggId;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// More than two options means the 'all types' entry plus at least two real types, so a
        /// single permitted type leaves nothing to choose.
        /// </summary>
        public bool IsProductTypeFilterEnabled => ProductTypeOptions.Count > 2;

        public ProductSearchDialog(
            ProductFilter? productFilter = null,
            bool showHasStock = false,
            bool showHasOutstandingOrders = false,
            Location? stockLocation = null)
        {
            // Binding to itself lets the XAML reach these properties and the generated commands
            // directly.
            this.DataContext = this;

            _documentService = Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IDocumentService>();
            _entityEventStore = Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IEntityEventStore>();
            _inventoryService = Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IInventoryService>();
            _productService = Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IProductService>();
            _productTypeService = Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IProductTypeService>();
            _uiThreadHelper = Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _productFilter = productFilter;
            ShowHasStockFilter = showHasStock;
            // When the stock filter is offered it starts switched on. Setting it to true here
            // already starts a refresh through OnHasStockChanged, before the type options are
            // loaded.
            HasStock = showHasStock;
            ShowHasOutstandingOrdersFilter = showHasOutstandingOrders;
            ShowHasOutstandingOrdersColumn = ShowHasOutstandingOrdersFilter;
            StockLocation = stockLocation;
            this.InitializeComponent();
            // Any Product change event reloads the current page with the same filters; the refresh
            // is not awaited.
            var productChangedRegistration = _entityEventStore.RegisterHandler<EntityChangedEvent<Product, Guid>>((EntityChangedEvent<Product, Guid> evt) =>
            {
                RefreshItemsAsync();
            });
            // Disposing the registration on close stops later product events from reaching this
            // dialog.
            Closed += (_, _) => productChangedRegistration.Dispose();

            // Loading starts without awaiting, so the constructor returns at once; the task is
            // passed to ShowExceptions with the message dialog service.
            _ = this.InitializeAsync().ShowExceptions(Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IMessageDialogService>());
        }

        private async Task InitializeAsync()
        {
            // Types are loaded first because the single-type preselection below looks the type up
            // among ProductTypeOptions.
            await this.RefreshDataAsync();

            // When the caller allowed exactly one type, that type is preselected instead of 'all'.
            // If the value changes, the assignment itself starts a refresh through
            // OnSelectedProductTypeOptionChanged.
            if (_productFilter?.ProductTypeIds?.Count == 1)
            {
                var productTypeId = _productFilter.ProductTypeIds[0];
                SelectedProductTypeOption = ProductTypeOptions.FirstOrDefault(x => x.Item?.Id == productTypeId);
            }

            // An explicit refresh follows so the list is loaded even when no selection change
            // fired.
            await this.RefreshItemsAsync();
        }

        private async Task RefreshDataAsync()
        {
            await this.RefreshProductTypes();
        }

        /// <summary>
        /// Loads all product types with LotType included, keeps only those the caller's filter
        /// allows, and rebuilds the options on the UI thread.
        /// </summary>
        protected async Task RefreshProductTypes()
        {
            var productTypes = await _productTypeService.GetAllAsync(["LotType"]);

            if (_productFilter?.ProductTypeIds != null)
            {
                productTypes = productTypes.Where(x => _productFilter.ProductTypeIds.Contains(x.Id!.Value)).ToList();
            }

            await _uiThreadHelper.RunOnUIThreadAsync(() =>
            {
                // The selected id is captured before Clear so the selection can be restored on the
                // new option objects, which are matched by id rather than by reference.
                var selectedProductTypeId = SelectedProductTypeOption?.Item?.Id;

                ProductTypeOptions.Clear();
                ProductTypeOptions.Add(new Option<ProductType>(null, "Todos os Tipos de Produto"));

                foreach (var productType in productTypes)
                {
                    ProductTypeOptions.Add(new Option<ProductType>(productType, productType.Name));
                }

                SelectedProductTypeOption = selectedProductTypeId != null
                    ? ProductTypeOptions.FirstOrDefault(x => x.Item?.Id == selectedProductTypeId)
                    : ProductTypeOptions.FirstOrDefault(x => x.Item == null);

                // If the previously selected type is no longer among the options, the selection
                // falls back to 'all'.
                SelectedProductTypeOption ??= ProductTypeOptions.FirstOrDefault(x => x.Item == null);

                // IsProductTypeFilterEnabled is computed from the collection count, so its change
                // must be raised by hand.
                OnPropertyChanged(nameof(IsProductTypeFilterEnabled));
            });
        }

        /// <summary>
        /// Reloads the page given by CurrentPage. It catches and shows its own errors, and its
        /// finally block resets IsBusy whatever the outcome.
        /// </summary>
        private async Task RefreshItemsAsync()
        {
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                this.IsBusy = true;
            });

            try
            {
                // Each query starts from a fresh clone, so the edits below never pile up on the
                // caller's filter between refreshes.
                var productFilter = _productFilter?.GetClone() ?? new ProductFilter();
                productFilter.HasStock = !HasStock ? null : true;

                var selectedProductTypeId = SelectedProductTypeOption?.Item?.Id;
                // A chosen type replaces the caller's type list with just that id; with 'all'
                // selected, the caller's list is kept.
                if (selectedProductTypeId != null)
                {
                    productFilter.ProductTypeIds = new List<Guid>(1) { selectedProductTypeId.Value };
                }

                var outstandingOrdersByProduct = new Dictionary<Guid, List<OutstandingOrderDemandEntry>>();

                // Order demand, queried with today's date, is fetched only when the filter or the
                // column needs it.
                if (HasOutstandingOrders || ShowHasOutstandingOrdersColumn)
                {
                    var outstandingOrders = await _documentService.GetOutstandingOrderDemandAsync(DateTime.Today);

                    if (ShowHasOutstandingOrdersColumn)
                    {
                        // Entries are first merged per product and unit of measure, summing
                        // quantity and taking the earliest promised date. They are then grouped by
                        // product id, giving each product one entry per unit.
                        outstandingOrdersByProduct = outstandingOrders
                            .GroupBy(e => new { ProductId = e.Product.Id, e.Uom })
                            .Select(g => new OutstandingOrderDemandEntry
                            {
                                Product = g.First().Product,
                                Uom = g.First().Uom,
                                Customer = g.First().Customer,
                                PromisedDeliveryDate = g.Min(x => x.PromisedDeliveryDate),
                                TotalQuantity = g.Sum(x => x.TotalQuantity)
                            })
                            .GroupBy(e => e.Product.Id!.Value)
                            .ToDictionary(g => g.Key, g => g.ToList());
                    }

                    if (HasOutstandingOrders)
                    {
                        // Only products with demand are kept. If the caller already limited Ids,
                        // the result is the intersection: Ids {A,B} with demand for {B,C} leaves
                        // {B}.
                        var productIds = outstandingOrders
                            .Select(x => x.Product.Id!.Value)
                            .Distinct()
                            .ToList();

                        productFilter.Ids = productFilter.Ids == null
                            ? productIds
                            : productFilter.Ids.Intersect(productIds).ToList();
                    }
                }

                var paginatedResults = await _productService.GetPaginatedAsync(CurrentPage, PageSize, SearchQuery, productFilter, ProductUtil.MinimalIncludes);

                // Stock is looked up only for the products on this page, and at StockLocation when
                // one is given.
                var productIdsList = paginatedResults.Items.Select(p => p.Id!.Value).ToList();

                var inventoryFilter = new InventoryFilter
                {
                    LocationIds = StockLocation?.Id != null ? new List<Guid>(1) { StockLocation.Id.Value } : null,
                    ProductIds = productIdsList
                };

                var productStocks = await _inventoryService.GetCurrentStockForProductsAsync(inventoryFilter);

                await _uiThreadHelper.RunOnUIThreadAsync(async () =>
                {
                    this.Items.Clear();
                    // The service's page numbers replace the requested ones, which is how a -1
                    // from GoLast is replaced by the number the service returns.
                    CurrentPage = paginatedResults.CurrentPage;
                    TotalPages = paginatedResults.TotalPages;
                    foreach (var item in paginatedResults.Items)
                    {
                        var model = new ProductModel(item);

                        // Products without a stock entry keep the model's default CurrentStock.
                        if (productStocks.TryGetValue(model.Id!.Value, out var stock))
                        {
                            model.CurrentStock = stock;
                        }

                        if (outstandingOrdersByProduct.TryGetValue(model.Id!.Value, out var outstandingOrdersItems))
                        {
                            decimal total = 0m;

                            // Each unit's quantity is converted to the base unit with the
                            // product's factor and summed. For example, 10 boxes at factor 12 plus
                            // 5 units at factor 1 give 125. Units the product does not define are
                            // skipped.
                            foreach (var outstandingOrderItem in outstandingOrdersItems)
                            {
                                var productUom = model.ProductUoms.FirstOrDefault(x => x.UOMId == outstandingOrderItem.Uom.Id);
                                if (productUom != null)
                                {
                                    var convertedAmount = outstandingOrderItem.TotalQuantity * productUom.ToBaseFactor;
                                    total += convertedAmount;
                                }
                            }

                            model.OutstandingOrders = total;
                        }

                        this.Items.Add(model);
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors are shown to the user rather than rethrown, which matters because several
                // callers start this method without awaiting it.
                Shared.DI.Infrastructure.ServiceLocator.GetRequiredService<IMessageDialogService>().ShowError(ex.Message, "Erro");
            }
            finally
            {
                await _uiThreadHelper.RunOnUIThreadAsync(async () =>
                {
                    this.IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Filter changes return to page one because the old page number may exceed the new page
        /// count. The refresh is not awaited because the partial change hook returns void.
        /// </summary>
        partial void OnSelectedProductTypeOptionChanged(Option<ProductType>? oldValue, Option<ProductType>? newValue)
        {
            CurrentPage = 1;
            RefreshItemsAsync();
        }

        partial void OnHasStockChanged(bool oldValue, bool newValue)
        {
            // Same reset-and-reload as for the product type filter.
            CurrentPage = 1;
            RefreshItemsAsync();
        }

        partial void OnHasOutstandingOrdersChanged(bool oldValue, bool newValue)
        {
            // Same reset-and-reload; the demand-based Ids restriction is applied or dropped on the
            // next query.
            CurrentPage = 1;
            RefreshItemsAsync();
        }

        /// <summary>
        /// Available only when a real type is selected; NotifyCanExecuteChangedFor on the field
        /// re-queries this whenever the selection changes.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanClearProductTypeOption))]
        private void ClearProductTypeOption()
        {
            // Selecting the 'all' option triggers the reload through
            // OnSelectedProductTypeOptionChanged.
            SelectedProductTypeOption = ProductTypeOptions.FirstOrDefault(x => x.Item == null);
        }

        private bool CanClearProductTypeOption()
        {
            if (SelectedProductTypeOption == null)
            {
                return false;
            }

            if (SelectedProductTypeOption.Item == null)
            {
                return false;
            }

            return true;
        }

        [RelayCommand]
        public void Cancel()
        {
            this.Close();
        }

        [RelayCommand]
        private async Task Confirm()
        {
            // Nothing happens unless a row with an id is selected.
            if (SelectedItem == null || !SelectedItem.Id.HasValue)
            {
                return;
            }
            // DialogResult is set before Close so the caller can tell a confirmed pick from a
            // cancel.
            this.DialogResult = true;
            Result = SelectedItem.GetEntity();
            this.Close();
        }

        [RelayCommand]
        public async Task GoFirst()
        {
            CurrentPage = 1;
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task GoLast()
        {
            // -1 is passed on to the paginated query, and the refresh then stores the page number
            // the service returns.
            CurrentPage = -1;
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task GoPrevious()
        {
            // The page actually shown is the one the service reports in its result.
            CurrentPage -= 1;
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task GoNext()
        {
            CurrentPage += 1;
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task GoPage(object page)
        {
            // The command parameter must be a boxed int; unboxing any other type throws
            // InvalidCastException.
            CurrentPage = (int)page;
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task Refresh()
        {
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task GridDoubleClick()
        {
            // Double-clicking a row follows the same rules as the confirm command.
            await Confirm();
        }

        [RelayCommand]
        public async Task Search()
        {
            // A new query changes the result count, so paging restarts at one.
            CurrentPage = 1;
            await RefreshItemsAsync();
        }

        [RelayCommand]
        public async Task ClearSearch()
        {
            SearchQuery = string.Empty;
            CurrentPage = 1;
            await RefreshItemsAsync();
        }
    }
}
