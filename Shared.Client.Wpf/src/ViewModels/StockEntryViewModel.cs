/*
 * Drives a terminal screen that books a goods receipt moving raw eggs from an egg-producing
 * pavilion into a stock-holding warehouse of the terminal's building, then prints pallet labels.
 * Initialization resolves services, loads fixed lookup rows by code, loads the terminal and its
 * saved screen state, and then fills employees, pavilions and warehouses. Selection changes
 * cascade through the generated change hooks: a pavilion reloads products and warehouses, and a
 * product picks a pack spec. When packaging materials are enabled, the pack spec, warehouse and
 * quantity hooks recompute the material list that Validate checks. Save builds one document line
 * per handling unit, stores and syncs the document, persists any new stock-level choices, and
 * prints.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Dialogs;
using Shared.Client.Interfaces;
using Shared.Client.ViewModels;
using Shared.Client.Managers;
using Shared.Client.Services;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Common;
using Shared.Common.Dtos;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.Events.Events;
using Shared.Common.Filters;
using Shared.Ui.Interfaces;
using Shared.Common.Validators;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.DI.Infrastructure;


namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// Defines the <see cref="StockEntryViewModel" />.
/// </summary>
public partial class StockEntryViewModel : Shared.Client.ViewModels.ViewModelBase
{
    /// <summary>
    /// Defines the _entityEventStore.
    /// </summary>
    private readonly IEntityEventStore _entityEventStore;

    /// <summary>
    /// Defines the _documentSynchronizer.
    /// </summary>
    private readonly IDocumentSynchronizer _documentSynchronizer;

    /// <summary>
    /// Defines the _documentPrintingService.
    /// </summary>
    private readonly DocumentPrintingService _documentPrintingService;

    /// <summary>
    /// Defines the _sessionManager.
    /// </summary>
    private readonly SessionManager _sessionManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="StockEntryViewModel"/> class.
    /// </summary>
    public StockEntryViewModel()
    {
        // Every dependency is pulled from the service locator here, and each call throws if the
        // service is not registered, so a missing registration fails construction rather than a
        // later command.
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _documentSynchronizer = ServiceLocator.GetRequiredService<IDocumentSynchronizer>();
        _documentPrintingService = ServiceLocator.GetRequiredService<DocumentPrintingService>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _eggProductionSystemService = ServiceLocator.GetRequiredService<IEggProductionSystemService>();
        _employeeService = ServiceLocator.GetRequiredService<IEmployeeService>();
        _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
        _inventoryService = ServiceLocator.GetRequiredService<IInventoryService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<StockEntryViewModel>>();
        _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _packagingMaterialService = ServiceLocator.GetRequiredService<IPackagingMaterialService>();
        _productHandlingUnitTypeMappingService = ServiceLocator.GetRequiredService<IProductHandlingUnitTypeMappingService>();
        _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();
        _userService = ServiceLocator.GetRequiredService<IUserService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _terminalScreenService = ServiceLocator.GetRequiredService<ITerminalScreenService>();
        _terminalStateService = ServiceLocator.GetRequiredService<ITerminalStateService>();

        // Terminal changes are only acted on once RefreshTerminal has loaded a terminal, and only
        // for the terminal this session runs on; changes to other terminals are ignored.
        _entityEventStore.RegisterHandler<EntityChangedEvent<Terminal, Guid>>(async evt =>
        {
            if (_terminal == null)
            {
                return;
            }

            if (_terminal.Id != evt.EntityId)
            {
                return;
            }

            await RefreshTerminal();
        });

        // Any location change can alter both lists, since pavilions and warehouses are both
        // children of the terminal's building.
        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Location, Guid>>(evt =>
        {
            RefreshPavilions();
            RefreshWarehouses();
        });

        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Employee, Guid>>(evt =>
        {
            RefreshEmployees();
        });

        // Products and pack specs share one refresh because pack spec products are loaded as
        // includes of each product.
        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Product, Guid>>(evt =>
        {
            RefreshProducts();
        });

        _entityEventStore.RegisterHandler<EntitiesChangedEvent<PackSpec, Guid>>(evt =>
        {
            RefreshProducts();
        });

        _entityEventStore.RegisterHandler<EntitiesChangedEvent<UOM, Guid>>(evt =>
        {
            RefreshUOMs();
        });

        // Document changes can move packaging material stock, so the material list is recomputed,
        // but only while the packaging check is switched on; the same holds for the single-entity
        // event below.
        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Document, Guid>>(evt =>
        {
            if (EnablePackagingMaterials)
            {
                RefreshPackagingMaterialStocks();
            }
        });

        _entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(evt =>
        {
            if (EnablePackagingMaterials)
            {
                RefreshPackagingMaterialStocks();
            }
        });

        // Pavilions and warehouses are shown grouped by the name of their parent location; these
        // views wrap the same observable collections the refresh methods fill.
        PavilionsView = new CollectionViewSource();
        PavilionsView.GroupDescriptions.Add(new PropertyGroupDescription("Parent.Name"));
        PavilionsView.Source = Pavilions;

        WarehousesView = new CollectionViewSource();
        WarehousesView.GroupDescriptions.Add(new PropertyGroupDescription("Parent.Name"));
        WarehousesView.Source = Warehouses;

        // Products are listed in ascending egg grade code order in the default view of the
        // Products collection.
        ProductsView.SortDescriptions.Add(new SortDescription("EggGrade.Code", ListSortDirection.Ascending));
    }

    /// <inheritdoc/>
    protected override async Task InitializeAsync()
    {
        // Any failure below, including a First call that finds no row for a required code, is
        // caught, logged and shown as an error dialog, leaving the screen partly loaded.
        try
        {
            // The session must already hold a user id; the value is read without a null check and
            // a missing user is turned into an exception.
            _user = await _userService.FindByIdAsync(_sessionManager.UserId!.Value) ?? throw new Exception($"Utilizador não encontrado");

            _documentStatuses = await _documentStatusService.GetAllAsync();

            // The finished status is cached here and later stamped on every saved document, so
            // each receipt is stored already closed.
            _closedDocumentStatus = _documentStatuses.Where(ds => ds.Code == "finished").First();

            _eggProductionSystems = await _eggProductionSystemService.GetAllAsync();

            _handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync();
            // The pallet type is the handling unit type given to the destination unit of every
            // allocation Save creates.
            _palletHandlingUnitType = _handlingUnitTypes.Where(hu => hu.Code == HandlingUnitType.PalletCode).First();

            _lotTypes = await _lotTypeService.GetAllAsync();
            // The raw-egg lot type is passed to LotUtil when Save builds the lot for each line.
            _hatcheryLotType = _lotTypes.Where(lt => lt.Code == "rawegg").First();

            _productTypes = await _productTypeService.GetAllAsync();
            _rawEggType = _productTypes.Where(p => p.Code == "rawegg").First();

            List<DocumentType> documentTypes = await _documentTypeService.GetAllAsync();
            // Every document Save creates and every reprint uses this GR document type.
            _grDocumentType = documentTypes.Where(d => d.Code == "GR").First();

            await RefreshEmployees();

            // RefreshTerminal must finish before RefreshData, because RefreshPavilions and
            // RefreshWarehouses read the building it sets.
            await RefreshTerminal();

            await RefreshData();

            // The employee linked to the logged-in user is preselected; without one the first
            // listed employee is used, or none if the list is empty.
            var loggedInEmployee = Employees.FirstOrDefault(e => e.UserId == _user!.Id);

            if (loggedInEmployee != null)
            {
                SelectedEmployee = loggedInEmployee;
            }
            else
            {
                SelectedEmployee = Employees.FirstOrDefault();
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Erro - {nameof(StockEntryViewModel)}.{nameof(InitializeAsync)}");
            _messageDialogService.Show(exception.Message, $"Erro - {nameof(StockEntryViewModel)}.{nameof(InitializeAsync)}", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// The RefreshTerminal.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshTerminal()
    {
        // The whole reload runs through the UI-thread helper, so the terminal fields are replaced
        // on the same thread that reads them for bindings.
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {

            var terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value, TerminalUtil.PdaIncludes);

            // The entity is wrapped in a TerminalModel; the event handler above compares this
            // model's Id to decide whether a change concerns this terminal.
            _terminal = new(terminal);

            // The terminal must have a series and a location; both ids are dereferenced without a
            // null check.
            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);

            _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);

            // Only one level is climbed: if the terminal's location has a parent, that parent is
            // taken as the building whose children become pavilions and warehouses.
            if (_terminalBuilding.ParentId != null)
            {
                _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId!.Value);
            }

            var terminalScreens = await _terminalScreenService.GetAllAsync();

            // The screen code must exist, since First throws otherwise.
            var eggEntryTerminalScreen = terminalScreens.Where(ts => ts.Code == "eggEntry").First();

            var terminalStates = await _terminalStateService.GetAllAsync();

            // check if we have a saved state for this screen
            var terminalState = terminalStates.FirstOrDefault(ts => ts.TerminalId == _terminal.Id && ts.TerminalScreenId == eggEntryTerminalScreen?.Id);
            // Without a stored state for this terminal and screen, a fresh one bound to both is
            // created, so later SetState and SaveAsync calls always have a target.
            if (terminalState == null)
            {
                terminalState = new TerminalState()
                {
                    TerminalId = _terminal.Id,
                    TerminalScreenId = eggEntryTerminalScreen?.Id
                };
            }

            _terminalState = terminalState ?? new();

            // The typed screen state keeps the stock levels chosen for each packaging material,
            // which Save reuses to avoid asking again.
            _screenState = _terminalState.GetState<EggEntryTerminalState>();
        });

    }

    /// <summary>
    /// The RefreshData.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshData()
    {
        // The four refreshes are started together and awaited as a group; each updates a different
        // collection, so their order does not matter.
        await Task.WhenAll([
                RefreshEmployees(),
                RefreshUOMs(),
                RefreshPavilions(),
                RefreshWarehouses()
            ]);
    }

    /// <summary>
    /// The RefreshEmployees.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshEmployees()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var employees = await _employeeService.GetAllAsync();

            // The selection is remembered by id because the list is rebuilt from new instances; if
            // that employee no longer exists, or nothing was selected, the selection becomes null.
            var selectedEmployeeId = SelectedEmployee?.Id;

            Employees.Clear();

            foreach (var employee in employees)
            {
                Employees.Add(employee);
            }

            SelectedEmployee = selectedEmployeeId != null ? Employees.FirstOrDefault(u => u.Id == selectedEmployeeId) : null;
        });
    }

    /// <summary>
    /// The RefreshPavilions.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshPavilions()
    {
        // Pavilions are the egg-producing children of the terminal's building, so this needs
        // RefreshTerminal to have run first.
        var filter = new LocationFilter()
        {
            ProducesEggs = true,
            ParentId = _terminalBuilding!.Id!.Value
        };

        // The egg producer site and its production system are loaded with each pavilion because
        // RefreshProducts and Save read them from the selected pavilion.
        var includes = new[] { "Parent", "EggProducerSite", "EggProducerSite.EggProductionSystem" };

        var pavilions = await _locationService.GetAllAsync(null, filter, includes);

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var selectedPavilionId = SelectedPavilion?.Id;

            Pavilions.Clear();

            foreach (var pavilion in pavilions)
            {
                Pavilions.Add(pavilion);
            }

            // Assigning SelectedPavilion runs OnSelectedPavilionChanged, which reloads products
            // and warehouses for the new pick.
            SelectedPavilion = selectedPavilionId != null ? Pavilions.FirstOrDefault(p => p.Id == selectedPavilionId) : null;

            if (selectedPavilionId != null)
            {
                SelectedPavilion = Pavilions.FirstOrDefault(p => p.Id == selectedPavilionId);
            }

            // If the earlier pavilion is gone or none was selected, the first one is taken, so a
            // non-empty list always ends with a selection.
            if (SelectedPavilion == null && Pavilions.Any())
            {
                SelectedPavilion = Pavilions.FirstOrDefault();
            }
        });
    }

    /// <summary>
    /// The RefreshWarehouses.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshWarehouses()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            Guid? selectedWarehouseId = null;

            if (SelectedWarehouse != null)
            {
                selectedWarehouseId = SelectedWarehouse.Id;
            }

            // The list is emptied before the pavilion check, so with no pavilion selected the
            // warehouse list stays empty.
            Warehouses.Clear();

            if (SelectedPavilion == null)
            {
                return;
            }

            // Warehouses are the stock-holding children of the same building; the selected
            // pavilion only gates whether the list is filled, it is not part of the filter.
            var filter = new LocationFilter()
            {
                HasStock = true,
                ParentId = _terminalBuilding!.Id!.Value
            };

            var warehouses = await _locationService.GetAllAsync(null, filter, ["Parent"]);

            // Resetting SelectedWarehouse

            SelectedWarehouse = null;


            // - Warehouses

            Warehouses.Clear();

            foreach (var warehouse in warehouses)
            {
                Warehouses.Add(warehouse);
            }


            // The earlier warehouse is restored by id when still present; otherwise the first one
            // is chosen. Each assignment runs OnSelectedWarehouseChanged, which may reload
            // packaging materials.
            if (selectedWarehouseId != null)
            {
                SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == selectedWarehouseId);
            }

            if (SelectedWarehouse == null && Warehouses.Any())
            {
                SelectedWarehouse = Warehouses.FirstOrDefault();
            }

        });

    }

    /// <summary>
    /// The RefreshProducts.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshProducts()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // Products are tied to a production system through the pavilion's producer site; a
            // pavilion without that chain leaves no products to offer.
            if (SelectedPavilion?.EggProducerSite?.EggProductionSystem == null)
            {
                Products.Clear();
                return;
            }

            // The production system is taken from the list cached during initialization, so it
            // must have been loaded there, or First throws.
            var eggProductionSystem = _eggProductionSystems.First(e => e.Id == SelectedPavilion.EggProducerSite.EggProductionSystem.Id);

            // These includes load each product's pack specs down to their materials and units,
            // which the quantity labels, the packaging lookup and Save read without further
            // queries.
            var includes = new[] {

                                    "EggDefect",
                                    "EggGrade",
                                    "EggProductionSystem",
                                    "PackSpecProducts",
                                    "PackSpecProducts.TotalQuantityUOM",
                                    "PackSpecProducts.PackSpec",
                                    "PackSpecProducts.PackSpec.HandlingUnitType",
                                    "PackSpecProducts.PackSpec.PackSpecLevels",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product.ProductType",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product.StockTrackingType",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product.UOM",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.UOM",
                                    "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.SeparatorProduct",
                                    "ProductType",
                                    "ProductType.LotType",
                                    "ProductUoms",
                                    "ProductUoms.UOM",
                                    "ProductUoms.UOM.BaseUom",
                                    "StockTrackingType",
                                    "UOM"
                                };


            var productsFilter = new ProductFilter()
            {
                ProductTypeIds = new List<Guid>()
                {
                    ProductType.RawEggId
                }
            };


            var productsFromDb = await _productService.GetAllAsync(null, productsFilter, includes);


            // Raw-egg products are fetched from the service and then narrowed in memory to the
            // pavilion's production system.
            var products = productsFromDb.Where(p => p.EggProductionSystemId == eggProductionSystem.Id);

            Guid? selectedProductId = SelectedProduct?.Id;
            Guid? selectedPackSpecProductId = SelectedPackSpecProduct?.Id;

            Products.Clear();

            foreach (var product in products)
            {
                // Pack spec products are sorted by pack spec name, ignoring case, and for equal
                // names by total quantity descending; two specs both named "Box" with 30 and 12
                // list the 30 first.
                product.PackSpecProducts?.Sort((a, b) =>
                {
                    var nameComparison = string.Compare(a.PackSpec?.Name, b.PackSpec?.Name, StringComparison.OrdinalIgnoreCase);
                    if (nameComparison != 0) return nameComparison;
                    return b.TotalQuantity.CompareTo(a.TotalQuantity);
                });
                Products.Add(product);
            }

            // Clearing the selection before restoring it makes the later assignment raise a change
            // even when the same product comes back as a new instance.
            SelectedProduct = null;

            if (selectedProductId != null)
            {
                SelectedProduct = Products.FirstOrDefault(p => p.Id == selectedProductId);
            }

            // Without a surviving earlier product, the grade A product is preferred, falling back
            // to the first product.
            if (SelectedProduct == null && Products.Count > 0)
            {
                // Select the product with EggGrade = A
                SelectedProduct = Products.Where(p => p.EggGrade != null && p.EggGrade.Code == "A").FirstOrDefault() ?? Products.FirstOrDefault();
            }

            // Setting SelectedProduct above already chose the first pack spec through
            // OnSelectedProductChanged; this resets it so the earlier pack spec can be restored by
            // id within the new product's list.
            SelectedPackSpecProduct = null;

            if (selectedPackSpecProductId != null)
            {
                SelectedPackSpecProduct = SelectedProduct?.PackSpecProducts?.FirstOrDefault(p => p.Id == selectedPackSpecProductId);
            }


            // If the earlier pack spec is not found, the first pack spec of the selected product
            // is used when it has any.
            if (SelectedPackSpecProduct == null)
            {
                if (SelectedProduct?.PackSpecProducts?.Count > 0)
                {
                    SelectedPackSpecProduct = SelectedProduct?.PackSpecProducts?.FirstOrDefault();
                }
            }
        });
    }

    /// <summary>
    /// The RefreshUOMs.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshUOMs()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // The cached units are used by BaseUomQuantityLabel to find the reference unit of a
            // product unit's category.
            _uoms = await _uomService.GetAllAsync();
        });
    }

    /// <summary>
    /// The RefreshPackagingMaterialStocks.
    /// </summary>
    /// <returns>The <see cref="Task"/>.</returns>
    protected async Task RefreshPackagingMaterialStocks()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // The list is emptied first, so missing pack spec or warehouse leaves no materials to
            // check.
            PackagingMaterialStocks.Clear();

            if (SelectedPackSpecProduct == null)
            {
                return;
            }

            if (SelectedWarehouse == null)
            {
                return;
            }

            // A pack spec with a positive TotalQuantity counts whole handling units, and each unit
            // gets its own line; otherwise the whole quantity is one line. This must match the
            // split in Save and the multiplier in Validate.
            var numberOfLines = 1;

            if (SelectedPackSpecProduct.TotalQuantity > 0)
            {
                numberOfLines = (int)Math.Floor(Quantity);
            }

            // With Quantity 3 and TotalQuantity 360, there are 3 lines and 1080 in total, so each
            // line needs materials for 360.
            var quantityPerLine = GetSelectedUomQuantity() / numberOfLines;

            // The service works from the per-line quantity, so the returned RequiredQuantity
            // values are per line, not for the whole receipt.
            var packagingMaterials = await _packagingMaterialService.GetPackagingMaterialStockAsync(SelectedPackSpecProduct, quantityPerLine, SelectedWarehouse.Id!.Value);

            foreach (var packagingMaterial in packagingMaterials)
            {
                PackagingMaterialStocks.Add(packagingMaterial);
            }

        });
    }

    /// <summary>
    /// The Validate.
    /// </summary>
    /// <returns>The <see cref="Task{bool}"/>.</returns>
    protected async Task<bool> Validate()
    {
        // Checks run in order and stop at the first failure, which is reported in a warning
        // dialog; CanSave covers most of them except the employee and the material stock.
        if (SelectedEmployee == null)
        {
            _messageDialogService.Show($"Funcionário vazio ou inválido", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        if (SelectedPavilion == null)
        {
            _messageDialogService.Show($"Pavilhao origem vazio ou inválido", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        if (SelectedWarehouse == null)
        {
            _messageDialogService.Show($"Armazem destino vazio ou inválido", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        if (SelectedProduct == null)
        {
            _messageDialogService.Show($"Produto vazio ou inválido", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        if (SelectedPackSpecProduct == null)
        {
            _messageDialogService.Show($"Acondicionamento vazio ou inválido", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        if (ExpirationDays <= 0)
        {
            _messageDialogService.Show($"Dias Validade inválido", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        if (Quantity <= 0)
        {
            _messageDialogService.Show($"Quantidade inválida", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        // When the pack spec counts handling units, the quantity is a number of units and must be
        // whole; 2.5 units is refused, while a plain unit quantity may be fractional.
        if (SelectedPackSpecProduct.TotalQuantity > 0 && Quantity != Math.Floor(Quantity))
        {
            _messageDialogService.Show($"Quantidade inválida", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        foreach (var packagingMaterial in PackagingMaterialStocks)
        {
            // RequiredQuantity comes from the per-line split in RefreshPackagingMaterialStocks, so
            // it is multiplied by the number of lines Save builds. The save is refused if any
            // single material is short for the whole receipt.
            if (packagingMaterial.RequiredQuantity * (SelectedPackSpecProduct.TotalQuantity > 0 ? Math.Floor(Quantity) : 1) > packagingMaterial.AvailableQuantity)
            {
                _messageDialogService.Show($"Materiais de Embalamento - stock insuficiente", $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The Reprint.
    /// </summary>
    [RelayCommand]
    protected void Reprint()
    {
        // The reprint dialog is given the GR type, the terminal's pallet label printer and report,
        // a copy of the current warehouses, and the current warehouse as its preselection.
        var viewModel = new ReprintLabelsViewModel(_grDocumentType!, _terminal!.PalletLabelPrinter, _terminal.PalletLabelReport, Warehouses.ToList(), SelectedWarehouse);
        var dialogService = ServiceLocator.GetRequiredService<Func<ReprintLabelsViewModel, IReprintLabelsDialog>>();
        dialogService(viewModel).ShowDialog();
    }

    /// <summary>
    /// Define o método ValidateDocument.
    /// </summary>
    /// <param name="document">O valor do tipo <see cref="Document"/>.</param>
    /// <returns>Um valor do tipo <see cref="bool"/>.</returns>
    protected bool ValidateDocument(Document document)
    {
        // This checks the assembled document entity, after the screen-level checks in Validate
        // have passed.
        var validatorResult = _documentValidator.Validate(document);

        if (!validatorResult.IsValid)
        {
            _messageDialogService.Show(validatorResult.Reason, $"Erro validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Define o método Save.
    /// </summary>
    /// <returns>Uma tarefa assíncrona.</returns>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save()
    {
        // Validate shows its own message, so a failed check just ends the command with nothing
        // saved.
        if (!await Validate())
        {
            return;
        }

        // The same split as in RefreshPackagingMaterialStocks: with TotalQuantity above zero,
        // Quantity 4 gives four lines each carrying a quarter of the converted total.
        var numberOfLines = 1;

        if (SelectedPackSpecProduct!.TotalQuantity > 0)
        {
            numberOfLines = (int)Math.Floor(Quantity);
        }

        var quantityPerLine = GetSelectedUomQuantity() / numberOfLines;

        // The header records the pavilion as origin and the warehouse as destination, takes the
        // terminal's series, and is stamped with the finished status loaded at initialization.
        var documentModel = new DocumentModel()
        {
            Series = _terminalSeries,
            Date = DateTime.Now,
            LayDate = LayDate,
            DestinationLocation = SelectedWarehouse,
            OriginLocation = SelectedPavilion,
            DocumentType = _grDocumentType,
            DocumentStatus = _closedDocumentStatus
        };

        var screenChanged = false;

        // Nothing is written to storage inside this loop, so a return from it abandons the whole
        // receipt.
        for (int i = 0; i < numberOfLines; i++)
        {
            var documentLine = new DocumentLineModel()
            {
                LineNumber = i + 1,
                Product = new ProductModel(SelectedProduct!),
                Quantity = quantityPerLine,
            };

            // The line's unit option is the one matching the pack spec's total-quantity unit,
            // since quantityPerLine is expressed in that unit; with no match it stays null.
            documentLine.SelectedUomOption = documentLine.UomOptions.FirstOrDefault(x => x.Uom.Id == SelectedPackSpecProduct.TotalQuantityUOM?.Id);

            // Returning here discards the lines built so far and empties the product list, so the
            // save stops with no message.
            if (SelectedPavilion?.EggProducerSite?.EggProductionSystem == null)
            {
                Products.Clear();
                return;
            }

            var eggProductionSystem = _eggProductionSystems.First(e => e.Id == SelectedPavilion.EggProducerSite.EggProductionSystem.Id);

            // Each line gets one allocation with a new pallet handling unit in the terminal's
            // series at the warehouse, so one pallet, and later one label, is created per line.
            var documentLineAllocation = new DocumentLineAllocationModel()
            {
                OriginLocation = SelectedPavilion,
                DestinationLocation = SelectedWarehouse,
                Product = documentLine.Product,
                Quantity = documentLine.Quantity,
                DestinationHandlingUnit = new HandlingUnit()
                {
                    HandlingUnitTypeId = _palletHandlingUnitType!.Id!.Value,
                    SeriesId = _terminalSeries!.Id,
                    SeriesCode = _terminalSeries.Code,
                    LocationCode = SelectedWarehouse.Code,
                    Date = documentModel.Date,
                },
                Lot = LotUtil.CreateHatcheryLot(_hatcheryLotType!, _terminalSeries, SelectedProduct!, LayDate, eggProductionSystem, SelectedPavilion.EggProducerSite.Code!),
                SelectedUomOption = documentLine!.SelectedUomOption
            };
            // The best-before date is the lay date plus ExpirationDays; with the default of 28,
            // eggs laid on day D expire on day D plus 28.
            documentLineAllocation.Lot!.BestBeforeDate = LayDate.Date.AddDays(ExpirationDays);
            documentLineAllocation.Lot.HasBestBeforeDate = true;

            // Stock is looked up again per line and per material, so a lack of stock found here
            // aborts the save even if Validate passed.
            if (EnablePackagingMaterials)
            {
                foreach (var packagingMaterial in PackagingMaterialStocks)
                {
                    var packagingMaterialProductId = packagingMaterial.Product.Id!.Value;
                    var filter = new InventoryFilter()
                    {
                        LocationIds = [SelectedWarehouse.Id!.Value],
                        ProductIds = [packagingMaterialProductId]
                    };

                    var stockLevels = await _inventoryService.GetStockLevelsAsync(filter, true, true);

                    if (stockLevels.Count == 0)
                    {
                        _messageDialogService.Show($"Sem stock: {packagingMaterial.Product.Name}", $"Erro stock Material de Embalamento", MessageDialogButton.OK, MessageDialogIcon.Warning);
                        return;
                    }

                    StockLevel? stockLevel = null;

                    // A single stock level is used directly; with several, the choice stored in
                    // the screen state is reused when a level with the same product, lot and
                    // handling unit is still present.
                    if (stockLevels.Count == 1)
                    {
                        stockLevel = stockLevels.First();
                    }
                    else
                    {
                        var savedStockLevel = _screenState!.SelectedStockLevels.FirstOrDefault(sl => sl.Product.Id == packagingMaterialProductId);

                        if (savedStockLevel != null)
                        {
                            stockLevel = stockLevels.FirstOrDefault(sl =>
                            sl.Product.Id == savedStockLevel.Product.Id
                            && sl.Lot?.Id == savedStockLevel.Lot?.Id
                            && sl.HandlingUnit?.Id == savedStockLevel.HandlingUnit?.Id
                            );
                        }

                        if (stockLevel == null)
                        {
                            // Only when no stored choice matches is the user asked; cancelling the
                            // dialog abandons the save.
                            stockLevel = SelectStockLevel(filter);
                            if (stockLevel == null)
                            {
                                return;
                            }

                            // Remove any selected stocklevel for this material iff we add a new one
                            _screenState.SelectedStockLevels.RemoveAll(sl => sl.Product.Id == packagingMaterialProductId);
                            _screenState.SelectedStockLevels.Add(stockLevel);
                            screenChanged = true;
                        }
                    }
                }
            }

            documentLine.DocumentLineAllocations.Add(documentLineAllocation);

            documentModel.DocumentLines.Add(documentLine);


        }

        // The creator is stamped on the entity after conversion from the model, before the
        // document-level validation.
        var document = documentModel.GetEntity();
        document.CreatedByEmployeeId = SelectedEmployee!.Id;
        document.CreatedByUserId = _user!.Id;

        if (!ValidateDocument(document))
        {
            return;
        }

        // The document is stored first and then offered to the synchronizer; later failures in
        // state saving or printing do not undo it.
        var documentId = await _documentService.SaveDocumentAsync(document);

        await _documentSynchronizer!.TrySyncDocument(documentId);

        //
        // Save state
        //

        if (screenChanged)
        {
            // A failure to persist the remembered stock levels is only logged, because the
            // document is already saved.
            try
            {
                _terminalState!.SetState(_screenState);
                await _terminalStateService.SaveAsync(_terminalState);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Erro ao gravar estado do ecra");
            }
        }

        //
        // Printing
        //

        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            // IsBusy is set and cleared through the UI-thread helper, and the finally block clears
            // it even when printing throws.
            IsBusy = true;
            return Task.CompletedTask;
        });

        try
        {
            try
            {
                // Labels are printed for the saved document id with the terminal's pallet label
                // printer, report and copy count.
                await _documentPrintingService.PrintPalletLabels(documentId, _terminal!.PalletLabelPrinter, _terminal.PalletLabelReport, _terminal.PalletLabelNumCopies);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Erro impressão");
                // A print error is reported as a warning, not an error, and execution continues to
                // the success message because the receipt itself was stored.
                _messageDialogService.Show(exception.Message, $"Erro impressão", MessageDialogButton.OK, MessageDialogIcon.Warning);
            }
        }
        finally
        {
            await _uiThreadHelper.RunOnUIThreadAsync(() =>
            {
                IsBusy = false;
                return Task.CompletedTask;
            });
        }

        //
        // Success
        //

        _messageDialogService.Show($"Documento criado com sucesso", $"Sucesso", MessageDialogButton.OK, MessageDialogIcon.Success);
    }

    /// <summary>
    /// The CanSave.
    /// </summary>
    /// <returns>The <see cref="bool"/>.</returns>
    public bool CanSave()
    {
        // Mirrors the simple checks of Validate so the command is disabled until they hold; each
        // property involved raises the command's CanExecuteChanged through its attribute.
        return SelectedPavilion != null
            && SelectedWarehouse != null
            && SelectedProduct != null
            && SelectedPackSpecProduct != null
            && ExpirationDays > 0
            && Quantity > 0
            ;
    }

    /// <summary>
    /// Presents a UI to the user to select a stock level
    /// based on the given criteria.
    /// </summary>
    /// <param name="filter">Search filter.</param>
    /// <returns>An <see cref="StockLevel"/>.</returns>
    private static StockLevel? SelectStockLevel(InventoryFilter filter = null)
    {
        // The dialog is modal; a result is returned only when the dialog reports true and also
        // carries a selected stock level.
        bool? dialogResult;
        StockLevel? result = null;
        var stockLevelSearchDialog = new StockLevelSearchDialog(filter, false);

        dialogResult = stockLevelSearchDialog.ShowDialog();

        result = stockLevelSearchDialog.Result;

        if (dialogResult != true)
        {
            return null;
        }

        if (result == null)
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Changing the pavilion reloads products for its production system and warehouses for the
    /// building, and re-evaluates whether Save can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private Location _selectedPavilion;
    partial void OnSelectedPavilionChanged(Location oldValue, Location newValue)
    {
        RefreshProducts();
        RefreshWarehouses();
    }

    /// <summary>
    /// The warehouse drives the packaging material lookup and the destination of every allocation.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private Location _selectedWarehouse;
    partial void OnSelectedWarehouseChanged(Location oldValue, Location newValue)
    {
        if (EnablePackagingMaterials)
        {
            RefreshPackagingMaterialStocks();
        }
    }

    /// <summary>
    /// Off by default, so packaging materials are neither listed nor checked until switched on.
    /// </summary>
    [ObservableProperty]
    private bool _enablePackagingMaterials;
    /// <summary>
    /// Switching the check on lists the materials at once; switching it off drops the list, which Validate would
    /// otherwise still check.
    /// </summary>
    partial void OnEnablePackagingMaterialsChanged(bool value)
    {
        if (value)
        {
            RefreshPackagingMaterialStocks();
        }
        else
        {
            PackagingMaterialStocks.Clear();
        }
    }

    /// <summary>
    /// Filled by RefreshEmployees; the selected employee is recorded as the document's creator.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Employee> _employees = new();

    [ObservableProperty]
    private Employee _selectedEmployee;

    /// <summary>
    /// Held for the view; no code here reads it.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex = 0;

    [ObservableProperty]
    private ObservableCollection<Location> _pavilions = new();

    /// <summary>
    /// Grouped view over Pavilions, built in the constructor.
    /// </summary>
    [ObservableProperty]
    private CollectionViewSource _pavilionsView;

    [ObservableProperty]
    private ObservableCollection<Location> _warehouses = new();

    [ObservableProperty]
    private CollectionViewSource _warehousesView;

    [ObservableProperty]
    private ObservableCollection<Product> _products = new();
    /// <summary>
    /// The default view of Products, sorted by egg grade in the constructor.
    /// </summary>
    public ICollectionView ProductsView => CollectionViewSource.GetDefaultView(Products);

    /// <summary>
    /// Changing the product refreshes every quantity display and the command state, and picks the
    /// product's first pack spec.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(ProductUomQuantityVisibility), nameof(ProductUomQuantityLabel), nameof(ProductUomQuantity), nameof(BaseUomQuantityLabel), nameof(BaseUomQuantity))]
    private Product _selectedProduct;
    partial void OnSelectedProductChanged(Product oldValue, Product newValue)
    {
        SelectedPackSpecProduct = newValue?.PackSpecProducts?.FirstOrDefault();
    }

    /// <summary>
    /// The pack spec decides the quantity unit, the line split and the material needs, so its
    /// change refreshes labels, totals and the command state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(QuantityLabel), nameof(ProductUomQuantityVisibility), nameof(ProductUomQuantityLabel), nameof(ProductUomQuantity), nameof(BaseUomQuantityLabel), nameof(BaseUomQuantity))]
    private PackSpecProduct _selectedPackSpecProduct;
    partial void OnSelectedPackSpecProductChanged(PackSpecProduct oldValue, PackSpecProduct newValue)
    {
        if (EnablePackagingMaterials)
        {
            RefreshPackagingMaterialStocks();
        }
    }

    /// <summary>
    /// Names the unit the user types in: handling units when the pack spec has a positive total
    /// quantity, otherwise the pack spec's total-quantity unit.
    /// </summary>
    public string QuantityLabel
    {
        get
        {
            if (SelectedPackSpecProduct?.TotalQuantityUOM == null)
            {
                return "Quantidade";
            }

            if (SelectedPackSpecProduct.TotalQuantity > 0)
            {
                return $"Quantidade ({SelectedPackSpecProduct.PackSpec.HandlingUnitType.Name}(s))";
            }

            return $"Quantidade ({SelectedPackSpecProduct.TotalQuantityUOM.Name}(s))";
        }
    }

    /// <summary>
    /// The product-unit total is hidden when the product's unit is already the reference unit,
    /// since the base total shows the same figure.
    /// </summary>
    public Visibility ProductUomQuantityVisibility
    {
        get
        {
            if (SelectedProduct == null)
            {
                return Visibility.Collapsed;
            }

            var uom = SelectedProduct.UOM;

            if (uom.IsReferenceUnit)
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }
    }

    public string ProductUomQuantityLabel
    {
        get
        {
            if (SelectedProduct == null)
            {
                return string.Empty;
            }

            var uom = SelectedProduct.UOM;


            return $"Total {uom.Name}(s): ";
        }

    }

    /// <summary>
    /// Both selections are needed for the conversion; with either missing the display shows 0.
    /// </summary>
    public decimal ProductUomQuantity
    {
        get
        {
            if (SelectedProduct == null)
            {
                return 0;
            }

            if (SelectedPackSpecProduct == null)
            {
                return 0;
            }

            return GetProductUomQuantity();
        }
    }

    /// <summary>
    /// Shows the reference unit of the product unit's category, found in the cached UOM list; First
    /// throws if that list has no reference unit for the category.
    /// </summary>
    public string BaseUomQuantityLabel
    {
        get
        {
            if (SelectedProduct == null)
            {
                return string.Empty;
            }

            var uom = SelectedProduct.UOM;

            if (!uom.IsReferenceUnit)
            {
                uom = _uoms.First(u => u.CategoryId == uom.CategoryId && u.IsReferenceUnit);
            }

            return $"Total {uom.Name}(s): ";
        }

    }

    /// <summary>
    /// Zero until both a product and a pack spec are selected.
    /// </summary>
    public decimal BaseUomQuantity
    {
        get
        {
            if (SelectedProduct == null)
            {
                return 0;
            }

            if (SelectedPackSpecProduct == null)
            {
                return 0;
            }

            return GetBaseUomQuantity();
        }
    }

    /// <summary>
    /// The GetProductUomQuantity.
    /// </summary>
    /// <returns>The <see cref="decimal"/>.</returns>
    private decimal GetProductUomQuantity()
    {
        // When the pack spec counts handling units, the entered count is multiplied by units per
        // handling unit; 2 units of 180 gives 360 before conversion.
        var quantity = Quantity;

        if (SelectedPackSpecProduct.TotalQuantity > 0)
        {
            quantity *= SelectedPackSpecProduct.TotalQuantity;
        }

        // The total is passed to UOMConverter.Convert with the product unit's factor and the pack
        // spec's total-quantity unit factor.
        return UOMConverter.Convert(quantity, SelectedProduct.UOM.Factor, SelectedPackSpecProduct.TotalQuantityUOM.Factor, 2);
    }

    /// <summary>
    /// The GetSelectedUomQuantity.
    /// </summary>
    /// <returns>The <see cref="decimal"/>.</returns>
    private decimal GetSelectedUomQuantity()
    {
        // This is the total Save and the material lookup split across lines, so both rely on it
        // being in the pack spec's total-quantity unit.
        var quantity = Quantity;

        if (SelectedPackSpecProduct.TotalQuantity > 0)
        {
            quantity *= SelectedPackSpecProduct.TotalQuantity;
        }

        // The same factor is passed as both factors.
        return UOMConverter.Convert(quantity, SelectedPackSpecProduct.TotalQuantityUOM.Factor, SelectedPackSpecProduct.TotalQuantityUOM.Factor);
    }

    /// <summary>
    /// The GetBaseUomQuantity.
    /// </summary>
    /// <returns>The <see cref="decimal"/>.</returns>
    private decimal GetBaseUomQuantity()
    {
        // With Quantity 2 and TotalQuantity 180 the total is 360; if the pack spec's unit is not
        // the reference unit and has factor 30, the result is 10800.
        var quantity = Quantity;

        if (SelectedPackSpecProduct.TotalQuantity > 0)
        {
            quantity *= SelectedPackSpecProduct.TotalQuantity;
        }

        if (!SelectedPackSpecProduct.TotalQuantityUOM.IsReferenceUnit)
        {
            quantity *= SelectedPackSpecProduct.TotalQuantityUOM.Factor;
        }

        return quantity;
    }

    /// <summary>
    /// Starts at today; it sets the header's lay date, the lot and the best-before date.
    /// </summary>
    [ObservableProperty]
    private DateTime _layDate = DateTime.Today;

    /// <summary>
    /// Starts at 28; it must be positive, and it is added to the lay date to give the best-before
    /// date.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private int _expirationDays = 28;

    /// <summary>
    /// A number of handling units or an amount in the pack spec's unit, as QuantityLabel says; each
    /// change updates the totals and, when enabled, the material list.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(ProductUomQuantity), nameof(BaseUomQuantity))]
    private decimal _quantity = 1;
    partial void OnQuantityChanged(decimal oldValue, decimal newValue)
    {
        if (EnablePackagingMaterials)
        {
            RefreshPackagingMaterialStocks();
        }
    }

    /// <summary>
    /// Filled by RefreshPackagingMaterialStocks with per-line needs and availability; read by
    /// Validate and walked in Save.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PackagingMaterialStockModel> _packagingMaterialStocks = [];

    /// <summary>
    /// Defines the _documentStatusService.
    /// </summary>
    private readonly IDocumentStatusService _documentStatusService;
    /// <summary>
    /// Defines the _documentTypeService.
    /// </summary>
    private readonly IDocumentTypeService _documentTypeService;
    /// <summary>
    /// Defines the _documentService.
    /// </summary>
    private readonly IDocumentService _documentService;
    /// <summary>
    /// Defines the _eggProductionSystemService.
    /// </summary>
    private readonly IEggProductionSystemService _eggProductionSystemService;
    /// <summary>
    /// Defines the _employeeService.
    /// </summary>
    private readonly IEmployeeService _employeeService;
    /// <summary>
    /// Defines the _handlingUnitTypeService.
    /// </summary>
    private readonly IHandlingUnitTypeService _handlingUnitTypeService;
    /// <summary>
    /// Defines the _inventoryService.
    /// </summary>
    private readonly IInventoryService _inventoryService;
    /// <summary>
    /// Defines the _locationService.
    /// </summary>
    private readonly ILocationService _locationService;
    /// <summary>
    /// Defines the _logger.
    /// </summary>
    private readonly ILogger<StockEntryViewModel> _logger;
    /// <summary>
    /// Defines the _lotTypeService.
    /// </summary>
    private readonly ILotTypeService _lotTypeService;
    /// <summary>
    /// Defines the _messageDialogService.
    /// </summary>
    private readonly IMessageDialogService _messageDialogService;
    /// <summary>
    /// Defines the _packagingMaterialService.
    /// </summary>
    private readonly IPackagingMaterialService _packagingMaterialService;
    /// <summary>
    /// Defines the _productService.
    /// </summary>
    private readonly IProductService _productService;
    /// <summary>
    /// Defines the _productHandlingUnitTypeMappingService.
    /// </summary>
    private readonly IProductHandlingUnitTypeMappingService _productHandlingUnitTypeMappingService;
    /// <summary>
    /// Defines the _productTypeService.
    /// </summary>
    private readonly IProductTypeService _productTypeService;
    /// <summary>
    /// Defines the _uomService.
    /// </summary>
    private readonly IUOMService _uomService;
    /// <summary>
    /// Defines the _userService.
    /// </summary>
    private readonly IUserService _userService;
    /// <summary>
    /// Defines the _seriesService.
    /// </summary>
    private readonly ISeriesService _seriesService;
    /// <summary>
    /// Defines the _terminalService.
    /// </summary>
    private readonly ITerminalService _terminalService;
    /// <summary>
    /// Defines the _terminalScreenService.
    /// </summary>
    private readonly ITerminalScreenService _terminalScreenService;
    /// <summary>
    /// Defines the _terminalStateService.
    /// </summary>
    private readonly ITerminalStateService _terminalStateService;

    /// <summary>
    /// Loaded by RefreshTerminal from the stored terminal state; Save adds the chosen stock levels
    /// to it and writes it back through _terminalState.
    /// </summary>
    private EggEntryTerminalState? _screenState = new();

    /// <summary>
    /// Checks the finished document entity in ValidateDocument.
    /// </summary>
    private readonly DocumentValidator _documentValidator = new();

    /// <summary>
    /// Starts empty, so BaseUomQuantityLabel would find no reference unit until RefreshUOMs has
    /// run.
    /// </summary>
    private List<UOM> _uoms = new();

    /// <summary>
    /// Lookup lists and rows below are loaded once in InitializeAsync and read later without
    /// reloading.
    /// </summary>
    private List<EggProductionSystem>? _eggProductionSystems;
    private List<HandlingUnitType>? _handlingUnitTypes;
    private List<LotType>? _lotTypes;
    private List<ProductType>? _productTypes;
    private List<DocumentStatus>? _documentStatuses;
    private DocumentStatus? _closedDocumentStatus;
    private DocumentType? _grDocumentType;
    private HandlingUnitType? _palletHandlingUnitType;
    /// <summary>
    /// The parent of the terminal's location when it has one, otherwise that location; scopes both
    /// pavilions and warehouses.
    /// </summary>
    private Location? _terminalBuilding;
    private LotType? _hatcheryLotType;
    private ProductType? _rawEggType;
    /// <summary>
    /// Series of the terminal, used for the document, the pallets and the lots.
    /// </summary>
    private Series? _terminalSeries;
    /// <summary>
    /// Replaced on each RefreshTerminal; it supplies the label printer, report and copy count.
    /// </summary>
    private TerminalModel? _terminal;
    /// <summary>
    /// The stored row for this terminal and the egg entry screen, or a new one bound to both.
    /// </summary>
    private TerminalState? _terminalState;
    private User? _user;
}
