/*
 * Builds the form for moving handling units of the product type with code "rawegg" from an origin
 * location under the terminal's building to a destination elsewhere, and saves the move as a
 * document. The constructor resolves services, subscribes to entity-change events, sets up grouped
 * and sorted views, and starts a one-second clock and InitializeAsync, which loads lookups,
 * terminal data and lists in a fixed order. Pallets move between AvailableHandlingUnits and
 * SelectedHandlingUnits through barcode input, commands and double-clicks. Each refresh method
 * rebuilds its list and restores the previous selection by Id. Save validates the form, reads
 * stock levels of the picked pallets, builds lines, then saves, syncs and prints.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Reporting.Interfaces;
using Shared.Common.Common;
using Shared.Common.Dtos.Print;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.ValueObjects;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Services;
using Shared.Client.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Interfaces;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Threading;
using Shared.Common.Validators;

namespace Shared.Client.Wpf.ViewModels;

public partial class EggTransportViewModel : ObservableObject, ITextInputHandler
{
    private readonly IEntityEventStore _entityEventStore;
    private readonly IDocumentSynchronizer _documentSynchronizer;
    private readonly DocumentPrintingService _documentPrintingService;
    private readonly SessionManager _sessionManager;
    private readonly IUserService _userService;
    private readonly IDocumentLineService _documentLineService;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly IDocumentService _documentService;
    private readonly IDriverService _driverService;
    private readonly IEmployeeService _employeeService;
    private readonly IHandlingUnitService _handlingUnitService;
    private readonly IInventoryService _inventoryService;
    private readonly ILocationService _locationService;
    private readonly ILogger<EggTransportViewModel> _logger;
    private readonly ILotService _lotService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly IProductService _productService;
    private readonly IProductTypeService _productTypeService;
    private readonly ISeriesService _seriesService;
    private readonly ITerminalService _terminalService;
    private readonly IVehicleService _vehicleService;
    private readonly IReportFileService _reportFileService;
    private readonly IUIThreadHelper _uiThreadHelper;
    /// <summary>
    /// Ticks every second on the dispatcher and sets SelectedDateTime to the current time, so the
    /// DispatchDate that Save writes follows the clock.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Used by ValidateDocument to check the fully built document after the lines are generated and
    /// before it is saved.
    /// </summary>
    private readonly DocumentValidator _documentValidator = new DocumentValidator();

    /// <summary>
    /// These stay null until InitializeAsync and RefreshTerminal have run. Save, Reprint and the
    /// refresh methods dereference them with the null-forgiving operator, so those calls depend on
    /// loading having finished.
    /// </summary>
    private TerminalModel? _terminal;
    private Series? _terminalSeries;
    private Shared.Common.Entities.Location? _terminalBuilding;
    /// <summary>
    /// Document type with code "GT". It is the type of every saved document and the key for looking
    /// up the terminal's print options.
    /// </summary>
    private DocumentType? _gtDocumentType;
    private User? _user;
    /// <summary>
    /// Status with code "in_transit", given to every document that Save creates.
    /// </summary>
    private DocumentStatus? _inTransitDocumentStatus;
    private ProductType? _rawEggProductType;
    private List<DocumentStatus> _documentStatuses = [];
    /// <summary>
    /// Set only while RefreshOriginLocations rebuilds OriginLocations.
    /// OnSelectedOriginLocationChanged returns early while it is set, so clearing the list and
    /// nulling the selection does not wipe the picked pallets.
    /// </summary>
    private bool _refreshingOriginLocations;

    /// <summary>
    /// Every change runs OnSelectedOriginLocationChanged, which reloads the available pallets and
    /// the destination list for the new origin.
    /// </summary>
    [ObservableProperty] Shared.Common.Entities.Location? _selectedOriginLocation;
    [ObservableProperty] Shared.Common.Entities.Location? _selectedDestinationLocation;

    [ObservableProperty] Shared.Common.Entities.Driver? _selectedDriver;
    [ObservableProperty] Shared.Common.Entities.Vehicle? _selectedVehicle;

    /// <summary>
    /// Initialised at construction and then kept current by _timer. Save reads this value, not
    /// SelectedDate or SelectedTime.
    /// </summary>
    [ObservableProperty] DateTime? _selectedDateTime = DateTime.Now;
    [ObservableProperty] DateTime? _selectedDate;
    [ObservableProperty] TimeSpan? _selectedTime;

    [ObservableProperty] ObservableCollection<Shared.Common.Entities.Employee> _employees = [];
    [ObservableProperty] Shared.Common.Entities.Employee? _selectedEmployee;

    [ObservableProperty] ObservableCollection<Shared.Common.Entities.Location> _originLocations = [];

    [ObservableProperty]
    CollectionViewSource _originLocationsView;

    [ObservableProperty] ObservableCollection<Shared.Common.Entities.Location> _destinationLocations = [];

    [ObservableProperty]
    CollectionViewSource _destinationLocationsView;

    [ObservableProperty] ObservableCollection<Shared.Common.Entities.Driver> _drivers = [];
    [ObservableProperty] ObservableCollection<Shared.Common.Entities.Vehicle> _vehicles = [];

    [ObservableProperty] ObservableCollection<Shared.Common.Entities.HandlingUnit> _availableHandlingUnits = [];

    /// <summary>
    /// The default view of AvailableHandlingUnits, sorted by CreatedAt with the newest first.
    /// Because it is the default view, any binding to the collection itself shows the same sort.
    /// </summary>
    public System.ComponentModel.ICollectionView AvailableHandlingUnitsView { get; }

    /// <summary>
    /// Re-queries SelectCurrentCommand each time the highlighted available row changes, since
    /// CanSelectCurrent reads this property.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectCurrentCommand))]
    Shared.Common.Entities.HandlingUnit? _selectedAvailableHandlingUnit;


    /// <summary>
    /// The pallets that will go onto the document. The move methods remove a pallet from one list
    /// as they add it to the other, so a moved pallet sits in only one of the two lists.
    /// </summary>
    [ObservableProperty] ObservableCollection<Shared.Common.Entities.HandlingUnit> _selectedHandlingUnits = [];

    /// <summary>
    /// The highlighted row in the selected list. A change re-queries UnselectCurrentCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UnselectCurrentCommand))]
    Shared.Common.Entities.HandlingUnit? _selectedSelectedHandlingUnit;

    /// <summary>
    /// Matches the scanned text exactly, and case-sensitively, against HandlingUnitIdentifier,
    /// taking only the first match. An unknown code does nothing, and so does a pallet that is
    /// already selected, because it is no longer in the available list.
    /// </summary>
    public void ProcessBarcode(string lpnToMove)
    {
        var hu = AvailableHandlingUnits.FirstOrDefault(l => l.HandlingUnitIdentifier == lpnToMove);

        if (hu != null)
        {
            AvailableHandlingUnits.Remove(hu);
            SelectedHandlingUnits.Add(hu);
        }
    }

    /// <summary>
    /// Treats any text input as a pallet identifier and runs synchronously. The returned task is
    /// already complete.
    /// </summary>
    public async Task HandleTextInputAsync(string text)
    {
        ProcessBarcode(text);
    }


    public EggTransportViewModel()
    {
        // Every dependency is resolved before any handler is registered or InitializeAsync starts,
        // because both use these fields.
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _documentSynchronizer = ServiceLocator.GetRequiredService<IDocumentSynchronizer>();
        _documentPrintingService = ServiceLocator.GetRequiredService<DocumentPrintingService>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _userService = ServiceLocator.GetRequiredService<IUserService>();
        _documentLineService = ServiceLocator.GetRequiredService<IDocumentLineService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _driverService = ServiceLocator.GetRequiredService<IDriverService>();
        _employeeService = ServiceLocator.GetRequiredService<IEmployeeService>();
        _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
        _inventoryService = ServiceLocator.GetRequiredService<IInventoryService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<EggTransportViewModel>>();
        _lotService = ServiceLocator.GetRequiredService<ILotService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _vehicleService = ServiceLocator.GetRequiredService<IVehicleService>();
        _reportFileService = ServiceLocator.GetRequiredService<IReportFileService>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();

        // Skips changes to other terminals. It also skips every change made before RefreshTerminal
        // has set _terminal.
        _entityEventStore.RegisterHandler<EntityChangedEvent<Terminal, Guid>>(async (EntityChangedEvent<Terminal, Guid> evt) =>
        {
            if (_terminal == null || _terminal.Id != evt.EntityId)
                return;

            await RefreshTerminal();
        });

        // Any document change can move stock, so the available pallets are reloaded first. The
        // selected list is then reconciled against them. This order matters because
        // RefreshSelectedHandlingUnits reads AvailableHandlingUnits.
        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Document, Guid>>(async (EntitiesChangedEvent<Document, Guid> evt) =>
        {
            await RefreshAvailableHandlingUnits();
            await RefreshSelectedHandlingUnits();
        });

        // A location change rebuilds both the origin and the destination lists.
        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Shared.Common.Entities.Location, Guid>>(async (EntitiesChangedEvent<Shared.Common.Entities.Location, Guid> evt) =>
        {
            await RefreshLocations();
        });

        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Driver, Guid>>(async (EntitiesChangedEvent<Driver, Guid> evt) =>
        {
            await RefreshDrivers();
        });

        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Vehicle, Guid>>(async (EntitiesChangedEvent<Vehicle, Guid> evt) =>
        {
            await RefreshVehicles();
        });

        _entityEventStore.RegisterHandler<EntitiesChangedEvent<Employee, Guid>>(async (EntitiesChangedEvent<Employee, Guid> evt) =>
        {
            await RefreshEmployees();
        });


        // CanSelectAll and CanUnselectAll read only the collection counts, so every add or remove
        // re-queries the matching command. Without this, the buttons would keep a stale enabled
        // state after scans or single moves.
        AvailableHandlingUnits.CollectionChanged += (s, e) =>
        {
            SelectAllCommand.NotifyCanExecuteChanged();
        };

        SelectedHandlingUnits.CollectionChanged += (s, e) =>
        {
            UnselectAllCommand.NotifyCanExecuteChanged();
        };

        // Origin and destination locations are shown grouped by their parent's name. Both views
        // wrap the live collections, so rebuilding a collection updates its view.
        OriginLocationsView = new CollectionViewSource();
        OriginLocationsView.GroupDescriptions.Add(new PropertyGroupDescription("Parent.Name"));
        OriginLocationsView.Source = OriginLocations;

        DestinationLocationsView = new CollectionViewSource();
        DestinationLocationsView.GroupDescriptions.Add(new PropertyGroupDescription("Parent.Name"));
        DestinationLocationsView.Source = DestinationLocations;

        AvailableHandlingUnitsView = CollectionViewSource.GetDefaultView(AvailableHandlingUnits);
        AvailableHandlingUnitsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("CreatedAt", System.ComponentModel.ListSortDirection.Descending));

        // Set once from the clock at construction and not updated by the timer.
        SelectedDate = DateTime.Today;
        SelectedTime = DateTime.Now.TimeOfDay;

        _timer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += (s, e) => { SelectedDateTime = DateTime.Now; };
        _timer.Start();

        // Initialize asynchronously
        _ = InitializeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The order is required. The lookups come first because RefreshAvailableHandlingUnits needs
    /// _rawEggProductType. RefreshTerminal comes before RefreshData because RefreshOriginLocations
    /// needs _terminalBuilding. Each First throws if its code is missing. Any failure stops the
    /// remaining steps and lands in the catch.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var documentTypes = await _documentTypeService.GetAllAsync();
            _gtDocumentType = documentTypes.First(d => d.Code == "GT");

            var productTypes = await _productTypeService.GetAllAsync();
            _rawEggProductType = productTypes.First(p => p.Code == "rawegg");

            _documentStatuses = await _documentStatusService.GetAllAsync();
            _inTransitDocumentStatus = _documentStatuses.First(ds => ds.Code == "in_transit");

            await RefreshEmployees();
            await RefreshTerminal();
            await RefreshData();

            // Assigning the origin runs OnSelectedOriginLocationChanged. No origin was selected
            // during RefreshData, so the destination and pallet lists were left empty there. They
            // are filled by the reloads this assignment starts, and the destination reload picks
            // the first destination itself.
            SelectedOriginLocation = OriginLocations.FirstOrDefault();
            SelectedDestinationLocation = DestinationLocations.FirstOrDefault();
            // The order of these assignments matters. Setting the driver can replace the vehicle
            // just chosen with the driver's own vehicle, through OnSelectedDriverChanged.
            SelectedVehicle = Vehicles.FirstOrDefault();
            SelectedDriver = Drivers.FirstOrDefault();

            // Requires a logged-in session. A null UserId throws InvalidOperationException, and an
            // unknown user throws the message here. Both are caught below.
            _user = await _userService.FindByIdAsync(_sessionManager.UserId!.Value) ?? throw new Exception("Utilizador não encontrado");

            // Prefers the employee linked to the logged-in user and falls back to the first one.
            // Through OnSelectedEmployeeChanged, this can also change the driver and, after that,
            // the vehicle.
            Employee? selectedEmployee = Employees.FirstOrDefault(e => e.UserId == _user.Id);
            if (selectedEmployee != null)
                SelectedEmployee = selectedEmployee;
            else
                SelectedEmployee = Employees.FirstOrDefault();

        }
        catch (Exception ex)
        {
            // Initialisation errors are logged and shown. The form keeps whatever was loaded
            // before the failure.
            _logger.LogError(ex, "Erro - EggTransportViewModel.InitializeAsync");
            _messageDialogService.Show(ex.Message, "Erro - TransportViewModel.InitializeAsync", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }


    /// <summary>
    /// Requires the session TerminalId and the terminal's SeriesId and LocationId. A missing one
    /// throws InvalidOperationException. The building is the parent of the terminal's location,
    /// going up one level only. For example, a terminal placed at location L inside building B
    /// gives B, and a terminal placed at a top-level location gives that location.
    /// </summary>
    protected async Task RefreshTerminal()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value, TerminalUtil.PdaIncludes);
            _terminal = new TerminalModel(terminal);

            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);
            _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);

            if (_terminalBuilding.ParentId.HasValue)
            {
                _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId!.Value) ?? throw new Exception("Edificio não encontrado");
            }

        });
    }

    /// <summary>
    /// The four reloads run concurrently, and each marshals its work through RunOnUIThreadAsync.
    /// RefreshLocations dereferences _terminalBuilding, so RefreshTerminal must have completed
    /// first.
    /// </summary>
    protected async Task RefreshData()
    {
        await Task.WhenAll(
            RefreshLocations(),
            RefreshDrivers(),
            RefreshVehicles(),
            RefreshAvailableHandlingUnits()
        );
    }

    /// <summary>
    /// Drivers, vehicles and employees share the same pattern. Fetch the list, remember the
    /// selected Id, rebuild the collection, clear the selection and restore it by Id. If the entity
    /// is gone, the selection stays null.
    /// </summary>
    protected async Task RefreshDrivers()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var drivers = await _driverService.GetAllAsync();
            Guid? selectedDriverId = SelectedDriver?.Id;

            Drivers.Clear();
            foreach (var driver in drivers)
            {
                Drivers.Add(driver);
            }

            // Reassigning the restored driver runs OnSelectedDriverChanged again. That can switch
            // SelectedVehicle back to the driver's vehicle, even if the user had picked another
            // one.
            SelectedDriver = null;
            if (selectedDriverId.HasValue)
                SelectedDriver = Drivers.FirstOrDefault(p => p.Id == selectedDriverId);
        });
    }

    protected async Task RefreshVehicles()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var vehicles = await _vehicleService.GetAllAsync();
            Guid? selectedVehicleId = SelectedVehicle?.Id;

            Vehicles.Clear();
            foreach (var vehicle in vehicles)
            {
                Vehicles.Add(vehicle);
            }

            // A vehicle that no longer exists leaves SelectedVehicle null, which Validate then
            // rejects.
            SelectedVehicle = null;
            if (selectedVehicleId.HasValue)
                SelectedVehicle = Vehicles.FirstOrDefault(p => p.Id == selectedVehicleId);
        });
    }

    protected async Task RefreshEmployees()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var employees = await _employeeService.GetAllAsync();
            Guid? selectedEmployeeId = SelectedEmployee?.Id;

            Employees.Clear();
            foreach (var employee in employees)
            {
                Employees.Add(employee);
            }

            // Restoring the employee runs OnSelectedEmployeeChanged. That can reselect the
            // employee's driver and, in turn, that driver's vehicle.
            SelectedEmployee = null;
            if (selectedEmployeeId.HasValue)
                SelectedEmployee = Employees.FirstOrDefault(p => p.Id == selectedEmployeeId);
        });
    }

    /// <summary>
    /// Both reloads run concurrently. RefreshDestinationLocations reads SelectedOriginLocation,
    /// which RefreshOriginLocations may change. When it does, OnSelectedOriginLocationChanged
    /// triggers another destination reload.
    /// </summary>
    protected async Task RefreshLocations()
    {
        await Task.WhenAll(
            RefreshOriginLocations(),
            RefreshDestinationLocations()
        );
    }

    protected async Task RefreshOriginLocations()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // Lists only the locations with stock whose parent is the terminal's building.
            var filter = new LocationFilter
            {
                HasStock = true,
                ParentId = _terminalBuilding!.Id!.Value
            };

            var newLocations = await _locationService.GetAllAsync(null, filter, ["Parent"]);
            Guid? selectedOriginLocationId = SelectedOriginLocation?.Id;

            // For example, say origin A with Id 1 was selected. If the new list still contains Id
            // 1, A's new instance is reselected, nothing else runs and the picked pallets survive.
            // If Id 1 is gone, the selection becomes null, 1 differs from null, and the handler is
            // called once by hand.
            _refreshingOriginLocations = true;
            OriginLocations.Clear();
            foreach (var location in newLocations)
            {
                OriginLocations.Add(location);
            }

            SelectedOriginLocation = null;
            if (selectedOriginLocationId.HasValue)
                SelectedOriginLocation = OriginLocations.FirstOrDefault(p => p.Id == selectedOriginLocationId);
            _refreshingOriginLocations = false;
            if (SelectedOriginLocation?.Id != selectedOriginLocationId)
                OnSelectedOriginLocationChanged(null, SelectedOriginLocation);
        });
    }
    /// <summary>
    /// The origin's building is its parent, or the origin itself when it has no parent. For
    /// example, an origin with ParentId 2 gives building 2. Stocked locations that can receive eggs
    /// are then kept if they have no parent or their parent is not 2, so places in the same
    /// building are excluded.
    /// </summary>
    protected async Task RefreshDestinationLocations()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            DestinationLocations.Clear();
            // Without an origin there is nothing to exclude against, so the list stays empty.
            // SelectedDestinationLocation is not changed on this path.
            if (SelectedOriginLocation == null) return;

            var buildingId = SelectedOriginLocation.ParentId ?? SelectedOriginLocation.Id;

            var filter = new LocationFilter
            {
                HasStock = true,
                CanReceiveEggs = true
            };

            var newLocations = await _locationService.GetAllAsync(null, filter, ["Parent"]);
            var newFilteredLocations = newLocations.Where(l => !l.ParentId.HasValue || l.ParentId != buildingId).ToList();

            Guid? selectedDestinationLocationId = SelectedDestinationLocation?.Id;

            // The selection is restored by Id. Otherwise it falls back to the first destination,
            // and an empty list leaves it null.
            SelectedDestinationLocation = null;
            DestinationLocations.Clear();

            foreach (var location in newFilteredLocations)
            {
                DestinationLocations.Add(location);
            }


            if (selectedDestinationLocationId.HasValue)
            {
                SelectedDestinationLocation = DestinationLocations.FirstOrDefault(w => w.Id == selectedDestinationLocationId);
            }

            if (SelectedDestinationLocation == null)
            {
                SelectedDestinationLocation = DestinationLocations.FirstOrDefault();
            }
        });
    }

    /// <summary>
    /// Requires _rawEggProductType from InitializeAsync. Without an origin, the list is only
    /// emptied. The reload can bring back pallets that are already in SelectedHandlingUnits. The
    /// document-change handler removes them again through RefreshSelectedHandlingUnits.
    /// </summary>
    protected async Task RefreshAvailableHandlingUnits()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            if (SelectedOriginLocation == null)
            {
                AvailableHandlingUnits.Clear();
                return;
            }

            var newHandlingUnits = await _inventoryService.GetHandlingUnitsInLocationAsync(SelectedOriginLocation!.Id!.Value, _rawEggProductType!.Id);
            Guid? selectedAvailableHandlingUnitId = SelectedAvailableHandlingUnit?.Id;

            AvailableHandlingUnits.Clear();
            foreach (var hu in newHandlingUnits)
            {
                AvailableHandlingUnits.Add(hu);
            }

            // The highlight is restored by Id. If the highlighted pallet is gone, it becomes null.
            if (selectedAvailableHandlingUnitId.HasValue) SelectedAvailableHandlingUnit = AvailableHandlingUnits.FirstOrDefault(l => l.Id == selectedAvailableHandlingUnitId);

            SelectAllCommand.NotifyCanExecuteChanged();
        });
    }
    /// <summary>
    /// Rebuilds the picks from the current available list. It keeps the earlier picks that are
    /// still available, matched by Id, and uses their fresh instances. For example, picks {A,B} and
    /// a reload returning {A,C} give selected {A} and available {C}. B is dropped. The picks come
    /// out in available-list order.
    /// </summary>
    protected async Task RefreshSelectedHandlingUnits()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(() =>
        {
            Guid? selectedSelectedHandlingUnitId = SelectedSelectedHandlingUnit?.Id;
            // A snapshot is taken before Clear, because the loop below needs the old picks after
            // the list is emptied.
            var oldHandlingUnits = new ObservableCollection<Shared.Common.Entities.HandlingUnit>(SelectedHandlingUnits);

            SelectedHandlingUnits.Clear();

            foreach (var hu in AvailableHandlingUnits)
            {
                if (oldHandlingUnits.Any(l => l.Id == hu.Id))
                {
                    SelectedHandlingUnits.Add(hu);
                }
            }

            // The pallets in SelectedHandlingUnits are the same instances that sit in
            // AvailableHandlingUnits, so Remove finds them by reference.
            foreach (var hu in SelectedHandlingUnits)
            {
                AvailableHandlingUnits.Remove(hu);
            }

            if (selectedSelectedHandlingUnitId.HasValue)
                SelectedSelectedHandlingUnit = SelectedHandlingUnits.FirstOrDefault(l => l.Id == selectedSelectedHandlingUnitId);
        });
    }

    /// <summary>
    /// Moves one pallet at a time from the front until the list is empty. Each step raises
    /// CollectionChanged on both lists. The order follows the underlying collection, not the sorted
    /// view.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectAll))]
    public void SelectAll()
    {
        while (true)
        {
            var hu = AvailableHandlingUnits.FirstOrDefault();
            if (hu == null) break;

            SelectedHandlingUnits.Add(hu);
            AvailableHandlingUnits.Remove(hu);
        }
    }

    public bool CanSelectAll()
    {
        return AvailableHandlingUnits.Count > 0;
    }


    /// <summary>
    /// Returned pallets are appended to AvailableHandlingUnits. The sorted view still shows them by
    /// CreatedAt.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUnselectAll))]
    public void UnselectAll()
    {
        while (true)
        {
            var hu = SelectedHandlingUnits.FirstOrDefault();
            if (hu == null) break;

            AvailableHandlingUnits.Add(hu);
            SelectedHandlingUnits.Remove(hu);
        }
    }
    public bool CanUnselectAll()
    {
        return SelectedHandlingUnits.Count > 0;
    }


    /// <summary>
    /// The index is taken in AvailableHandlingUnits itself, not in the sorted view. After the move,
    /// the row at the same index is highlighted, or the last row. For example, removing index 2 of
    /// 3 leaves 2 rows, and Math.Min(2, 1) highlights index 1. An emptied list gives -1 and sets
    /// nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectCurrent))]
    public void SelectCurrent()
    {
        if (SelectedAvailableHandlingUnit == null) return;

        var currentIndex = AvailableHandlingUnits.IndexOf(SelectedAvailableHandlingUnit);

        SelectedHandlingUnits.Add(SelectedAvailableHandlingUnit);
        AvailableHandlingUnits.Remove(SelectedAvailableHandlingUnit);

        var newSelectionIndex = Math.Min(currentIndex, AvailableHandlingUnits.Count - 1);
        if (newSelectionIndex >= 0)
        {
            SelectedAvailableHandlingUnit = AvailableHandlingUnits[newSelectionIndex];
        }
    }

    public bool CanSelectCurrent()
    {
        return SelectedAvailableHandlingUnit != null;
    }


    /// <summary>
    /// Mirrors SelectCurrent for the selected list, moving the pallet back to the end of
    /// AvailableHandlingUnits.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUnselectCurrent))]
    public void UnselectCurrent()
    {
        if (SelectedSelectedHandlingUnit == null) return;
        var currentIndex = SelectedHandlingUnits.IndexOf(SelectedSelectedHandlingUnit);

        AvailableHandlingUnits.Add(SelectedSelectedHandlingUnit);
        SelectedHandlingUnits.Remove(SelectedSelectedHandlingUnit);

        var newSelectionIndex = Math.Min(currentIndex, SelectedHandlingUnits.Count - 1);
        if (newSelectionIndex >= 0)
        {
            SelectedSelectedHandlingUnit = SelectedHandlingUnits[newSelectionIndex];
        }
    }

    public bool CanUnselectCurrent()
    {
        return SelectedSelectedHandlingUnit != null;
    }

    /// <summary>
    /// These commands have no CanExecute. They rely on the null checks inside SelectCurrent and
    /// UnselectCurrent.
    /// </summary>
    [RelayCommand]
    public void AvailableGridDoubleClick()
    {
        SelectCurrent();
    }

    [RelayCommand]
    public void SelectedGridDoubleClick()
    {
        UnselectCurrent();
    }

    /// <summary>
    /// Uses the terminal's print options for the document type with code "GT". Invalid options
    /// throw before any dialog opens. The dialog comes from a factory resolved through
    /// ServiceLocator and gets the current destinations and selection.
    /// </summary>
    [RelayCommand]
    public async Task Reprint()
    {
        PrintOptions options = _terminal!.GetDocumentPrintOptions(_gtDocumentType!.Id!.Value);

        if (!options.IsValid())
            throw new Exception("Configuração de impressão inválida ou incompleta");

        var viewModel = new ReprintDocumentViewModel(
            _gtDocumentType!,
            options.Printer!,
            options.ReportFileId!,
            DestinationLocations.ToList(),
            SelectedDestinationLocation
        );

        var dialog = ServiceLocator.GetRequiredService<Func<ReprintDocumentViewModel, IReprintDocumentDialog>>().Invoke(viewModel);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure, so the user sees one message
    /// at a time. The method never awaits, although it is async.
    /// </summary>
    protected async Task<bool> Validate()
    {
        if (SelectedEmployee == null)
        {
            _messageDialogService.Show("Funcionário vazio ou inválido", "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        if (SelectedOriginLocation == null)
        {
            _messageDialogService.Show("Pavilhao origem vazio ou inválido", "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        if (SelectedDestinationLocation == null)
        {
            _messageDialogService.Show("Armazem destino vazio ou inválido", "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        if (SelectedDriver == null)
        {
            _messageDialogService.Show("Motorista vazio ou inválido", "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        if (SelectedVehicle == null)
        {
            _messageDialogService.Show("Viatura vazia ou inválida", "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        if (SelectedHandlingUnits.Count == 0)
        {
            _messageDialogService.Show("Sem items selecionados", "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        return true;
    }

    protected bool ValidateDocument(Document document)
    {
        var result = _documentValidator.Validate(document);
        if (!result.IsValid)
        {
            _messageDialogService.Show(result.Reason!, "Erro validação", icon: MessageDialogIcon.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Groups stock levels by product Id and makes one line per product with the summed quantity.
    /// Each stock level becomes an allocation that moves its quantity from the origin to the
    /// destination on the same handling unit. For example, P1 at 10 on HU1, P1 at 5 on HU2 and P2
    /// at 3 give P1 at 15 with two allocations and P2 at 3 with one.
    /// </summary>
    protected async Task<List<DocumentLine>> GenerateDocumentLines(List<StockLevel> stockLevels)
    {
        var stockLevelsByProduct = stockLevels
            .GroupBy(c => c.Product!.Id!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var documentLines = new List<DocumentLine>();

        foreach (var (productId, contents) in stockLevelsByProduct)
        {
            // The unit of measure of each line and allocation comes from the product's first stock
            // level.
            var uom = contents[0].UOM!;

            var product = await _productService.FindByIdAsync(productId, ProductUtil.MinimalIncludes);
            // The conversion factor is the product's ToBaseFactor for that unit, or 1 when there
            // is no match. The cast to long drops any fraction, so 2.5 becomes 2.
            var productUom = product!.ProductUoms.FirstOrDefault(x => x.UOMId == uom.Id);

            var documentLine = new DocumentLine()
            {
                LineNumber = 1,
                Product = product!,
                UOM = uom,
                UOMToMainNumerator = (long)(productUom?.ToBaseFactor ?? 1.0M),
                UOMToMainDenominator = 1,
                Quantity = contents.Sum(c => c.Quantity),
                DocumentLineAllocations = []
            };

            foreach (var content in contents)
            {
                var documentLineAllocation = new DocumentLineAllocation()
                {
                    OriginLocation = SelectedOriginLocation!,
                    DestinationLocation = SelectedDestinationLocation!,
                    Product = content.Product!,
                    Quantity = content.Quantity,
                    Lot = content.Lot!,
                    OriginHandlingUnit = content.HandlingUnit!,
                    DestinationHandlingUnit = content.HandlingUnit!,
                    UOM = uom,
                    UOMToMainNumerator = (long)(productUom?.ToBaseFactor ?? 1.0M),
                    UOMToMainDenominator = 1
                };

                documentLine.DocumentLineAllocations.Add(documentLineAllocation);
            }

            documentLines.Add(documentLine);
        }

        return documentLines;
    }

    /// <summary>
    /// The steps run in order: validate the form, build the header, gather stock, generate lines,
    /// validate the document, save, sync, print. An exception before the print block escapes, and
    /// the picked pallets are kept.
    /// </summary>
    [RelayCommand]
    public async Task Save()
    {
        if (!await Validate()) return;

        var document = new Document
        {
            Series = _terminalSeries,
            DocumentType = _gtDocumentType,
            DocumentStatus = _inTransitDocumentStatus,
            Date = DateTime.Now,
            DispatchDate = SelectedDateTime!,
            DestinationLocation = SelectedDestinationLocation!,
            OriginLocation = SelectedOriginLocation!,
            Driver = SelectedDriver!,
            Vehicle = SelectedVehicle!,
            CreatedByEmployeeId = SelectedEmployee!.Id,
            CreatedByUserId = _user!.Id
        };

        // The levels of all picked pallets are grouped together, so one product gives one line.
        var availableStockLevels = new List<StockLevel>();

        foreach (var hu in SelectedHandlingUnits)
        {
            // One inventory call is made per picked pallet. Levels with nothing available are
            // skipped, so a pallet without available stock adds no allocation.
            var stockLevels = await _inventoryService.GetStockLevelsAsync(new InventoryFilter { HandlingUnitId = hu.Id }, true, true);
            availableStockLevels.AddRange(stockLevels.Where(sl => sl.Available > 0));
        }

        document.DocumentLines = await GenerateDocumentLines(availableStockLevels);

        if (!ValidateDocument(document))
            return;

        // From this point the document exists. Later failures cannot undo it.
        Guid documentId = await _documentService.SaveDocumentAsync(document);

        // The boolean result of the sync is kept, and its negation is passed to PrintDocument.
        var syncSuccess = await _documentSynchronizer.TrySyncDocument(documentId);

        try
        {
            // Printing errors are caught and only reported, because the document is already saved
            // at this point.
            PrintOptions options = _terminal!.GetDocumentPrintOptions(_gtDocumentType!.Id!.Value);

            if (!options.IsValid())
                throw new Exception("Configuração de impressão inválida ou incompleta");

            await _documentPrintingService.PrintDocument(documentId, options.Printer!, options.ReportFileId!, options.NumCopies, !syncSuccess);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro impressão");
            _messageDialogService.Show(ex.Message, "Erro impressão", icon: MessageDialogIcon.Error);
        }

        // The picks are cleared even when printing failed, since the document was saved.
        SelectedHandlingUnits.Clear();
        _messageDialogService.Show("Documento criado com sucesso", "Sucesso", icon: MessageDialogIcon.Success);
    }

    /// <summary>
    /// Changing origin discards the picked pallets, since they belong to the old location. Both
    /// reloads run without being awaited; their failures are logged. Reloading the origin list keeps the picked pallets
    /// while the same origin is re-selected.
    /// </summary>
    partial void OnSelectedOriginLocationChanged(Shared.Common.Entities.Location? oldValue, Shared.Common.Entities.Location? newValue)
    {
        // This early return only applies during RefreshOriginLocations. That method calls this
        // handler itself afterwards when the selection really changed.
        if (_refreshingOriginLocations) return;
        SelectedHandlingUnits.Clear();
        _ = RefreshAvailableHandlingUnits().LogExceptions(_logger, nameof(RefreshAvailableHandlingUnits));
        _ = RefreshDestinationLocations().LogExceptions(_logger, nameof(RefreshDestinationLocations));
    }

    /// <summary>
    /// A driver with an assigned vehicle selects that vehicle, if it is in Vehicles. Having no
    /// vehicle, or one that is not listed, keeps the current choice.
    /// </summary>
    partial void OnSelectedDriverChanged(Shared.Common.Entities.Driver? value)
    {
        if (value == null) return;
        if (!value.VehicleId.HasValue) return;

        var vehicle = Vehicles.FirstOrDefault(v => v.Id == value.VehicleId);
        if (vehicle != null)
            SelectedVehicle = vehicle;
    }

    /// <summary>
    /// An employee linked to a driver through EmployeeId selects that driver. Through
    /// OnSelectedDriverChanged, this can change the vehicle as well.
    /// </summary>
    partial void OnSelectedEmployeeChanged(Shared.Common.Entities.Employee? value)
    {
        if (value == null) return;

        var driver = Drivers.FirstOrDefault(d => d.EmployeeId == value.Id);
        if (driver != null)
            SelectedDriver = driver;
    }
}
