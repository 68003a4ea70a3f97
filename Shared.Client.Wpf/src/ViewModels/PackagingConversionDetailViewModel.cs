/*
 * Drives the editor for one packaging conversion document of type "CE", both for a new document
 * and for a saved one. InitializeAsync loads the shared reference lists and then either builds a
 * fresh model or loads the saved document by id. A loaded document is edited only while this
 * session holds its lease, which is renewed every 15 seconds; if another session holds it, the
 * view turns read-only and reloads on each update event. Apply builds the product and
 * packing-material lines, stock allocations come from the search dialog or a scanned label, and
 * PackLines puts unpacked allocations on new pallets and prints their labels. Save, finish and
 * cancel all go through SaveAsync and then reload the document.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.ViewModels;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Processors;
using Shared.Client.Services;
using Shared.Ui.Enums;
using Shared.Common.Common;
using Shared.Common.Dtos.Print;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Extensions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.ValueObjects;
using Shared.Common.Util;
using Shared.Common.Validators;
using Shared.Events.Interfaces;
using Shared.Ui.Interfaces;
using Shared.Wpf.Interfaces;
using Shared.Wpf.ValueObjects;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.ViewModels;

public partial class PackagingConversionDetailViewModel : ViewModelBase, ITextInputHandler
{
    /// <summary>
    /// Every service is resolved once in the constructor; no service field is reassigned
    /// afterwards.
    /// </summary>
    private readonly IApiClient _apiClient;
    private readonly BarcodeProcessor _barcodeProcessor;
    private readonly ICompanyService _companyService;
    private readonly IDocumentLeaseStore _documentLeaseStore;
    private readonly DocumentPrintingService _documentPrintingService;
    private readonly IDocumentService _documentService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly IDocumentTypeDocumentStatusMappingService _documentTypeDocumentStatusMappingService;
    private readonly IEntityEventStore _entityEventStore;
    private readonly IHandlingUnitService _handlingUnitService;
    private readonly IHandlingUnitTypeService _handlingUnitTypeService;
    private readonly ILocationService _locationService;
    private readonly ILogger<PackagingConversionDetailViewModel> _logger;
    private readonly ILotTypeService _lotTypeService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly IProductService _productService;
    private readonly ISequenceCounterService _sequenceCounterService;
    private readonly ISeriesService _seriesService;
    private readonly SessionManager _sessionManager;
    private readonly ISupplierService _supplierService;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;

    /// <summary>
    /// Runs in Validate on the cloned document just before each save, so an invalid document never
    /// reaches the document service.
    /// </summary>
    private readonly DocumentValidator _documentValidator = new();

    /// <summary>
    /// The "CE" type found in RefreshData. Status lookups, print options and the title all key on
    /// its Id, so most other steps need RefreshData to have run first.
    /// </summary>
    private DocumentType? _ceDocumentType;
    /// <summary>
    /// All status mappings for every document type. Lookups here filter by the "CE" type id and
    /// decide the initial status and whether a status is final.
    /// </summary>
    private List<DocumentTypeDocumentStatusMapping> _documentTypeDocumentStatusMappings = [];
    /// <summary>
    /// Type used for every pallet that TryCreateHandlingUnitAsync creates; RefreshData's First call
    /// fails if no type has the pallet code.
    /// </summary>
    private HandlingUnitType? _palletHandlingUnitType;
    private List<LotType> _lotTypes = [];
    /// <summary>
    /// Holds null until RefreshData runs; the null-forgiving initializers on these fields rely on
    /// InitializeAsync calling RefreshData before anything reads them.
    /// </summary>
    private Company _company = null!;
    private List<Terminal> _terminals = [];
    private Terminal _terminal = null!;
    /// <summary>
    /// Parent of the terminal's location when it has one. Only locations under it are offered as
    /// destinations.
    /// </summary>
    private Location _terminalBuilding = null!;
    private Series _terminalSeries = null!;

    /// <summary>
    /// The lease this session holds on the loaded document. It stays null for a new document, and
    /// also while another session's lease forces view mode.
    /// </summary>
    private DocumentLease? _documentLease;
    /// <summary>
    /// Fires RenewDocumentLease every 15 seconds once a lease is taken. LoadDocumentAsync replaces
    /// it on each reload, and DisposeAsyncCore stops it.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// The update-event handler for a leased document. The ??= in LoadDocumentAsync keeps it to a
    /// single registration across reloads.
    /// </summary>
    private IDisposable? _documentUpdatedRegistration;

    /// <summary>
    /// Null means InitializeAsync prepares a new document; otherwise that document is loaded.
    /// </summary>
    private readonly Guid? _documentId;

    /// <summary>
    /// Replacing the model re-runs the command guards and refreshes the title and mode flags.
    /// Changes inside the same model are forwarded by DocumentModel_PropertyChanged instead.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveAndFinishCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDocumentCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintDocumentCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintAllLabelsCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintLastLabelCommand))]
    [NotifyPropertyChangedFor(nameof(IsEditMode))]
    [NotifyPropertyChangedFor(nameof(DocumentTitle))]
    [NotifyPropertyChangedFor(nameof(IsViewMode))]
    private DocumentModel _documentModel = new();
    [ObservableProperty]
    private ObservableCollection<HandlingUnit> _handlingUnits = [];
    [ObservableProperty]
    private ObservableCollection<DocumentStatus> _documentStatuses = [];
    [ObservableProperty]
    private ObservableCollection<Location> _destinationLocations = [];
    [ObservableProperty]
    private ObservableCollection<Series> _series = [];
    /// <summary>
    /// Row chosen in the lines grid. RemoveLine removes it and selects a neighbour.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    [NotifyCanExecuteChangedFor(nameof(PackLinesCommand))]
    private DocumentLineModel? _selectedLine;
    [ObservableProperty]
    private Document? _originDocument;
    /// <summary>
    /// Stock the conversion starts from. Setting it refilters the operation list through
    /// OnOriginStockLevelChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(DestinationProductSearchCommand))]
    private StockLevel? _originStockLevel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductPackagingEnabled))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(DestinationProductSearchCommand))]
    private PackagingConversionOperation? _selectedPackagingConversionOperation;
    /// <summary>
    /// Read-only reference filled in place by RefreshPackagingConversionOperations, so bindings
    /// keep the same collection.
    /// </summary>
    public ObservableCollection<PackagingConversionOperation> PackagingConversionOperations { get; } = [];
    /// <summary>
    /// Set from the IsFinal flag of the current status mapping; a final status puts the whole
    /// editor in view mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewMode))]
    [NotifyCanExecuteChangedFor(nameof(EditDocumentLineAllocationCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteComponentAllocationCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private bool _isClosed;
    /// <summary>
    /// Example: an unsaved document whose type description is "Conversão" shows "Criar Conversão";
    /// once saved, the description is followed by the document barcode.
    /// </summary>
    public string DocumentTitle => DocumentModel.Id == null
        ? "Criar " + _ceDocumentType?.Description
        : _ceDocumentType?.Description + " " + DocumentModel.Barcode;
    /// <summary>
    /// Only the "open" and "draft" status codes show the confirm button; a null status hides it.
    /// </summary>
    public bool IsConfirmButtonVisible => DocumentModel.DocumentStatus?.Code == "open" || DocumentModel.DocumentStatus?.Code == "draft";
    /// <summary>
    /// Cancelling also needs a saved document, since an unsaved one has no Id.
    /// </summary>
    public bool IsCancelDocumentButtonVisible => DocumentModel.Id != null && (DocumentModel.DocumentStatus?.Code == "open" || DocumentModel.DocumentStatus?.Code == "draft");
    /// <summary>
    /// True when another session holds the lease (IsLocked) or when the status is final; every edit
    /// guard checks it.
    /// </summary>
    public bool IsViewMode => DocumentModel.IsLocked || IsClosed;
    /// <summary>
    /// True for any saved document, whatever its status.
    /// </summary>
    public bool IsEditMode => DocumentModel.Id != null;

    /// <summary>
    /// Shown together with LeasedBy when another terminal holds the lease; LeasedBy falls back to
    /// "Desconhecido" for an unknown terminal.
    /// </summary>
    [ObservableProperty]
    private bool _isLeased;
    [ObservableProperty] private string _leasedBy = string.Empty;
    /// <summary>
    /// Number of finished units to pack. Apply and TryPackAsync do nothing unless it is at least 1,
    /// and it multiplies each packing-material quantity.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private int _quantity = 1;
    /// <summary>
    /// Packaging whose lines add packing-material components in TryPackAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductPackagingEnabled))]
    private ProductPackaging _selectedProductPackaging;

    /// <summary>
    /// Bill of materials TryPackAsync needs: without one Apply makes no lines, even though CanApply
    /// does not check it.
    /// </summary>
    [ObservableProperty]
    private BOM _selectedBom;

    /// <summary>
    /// Only resolves services and keeps the id. Nothing loads until InitializeAsync runs.
    /// </summary>
    public PackagingConversionDetailViewModel(Guid? documentId = null)
    {
        _apiClient = ServiceLocator.GetRequiredService<IApiClient>();
        _barcodeProcessor = ServiceLocator.GetRequiredService<BarcodeProcessor>();
        _companyService = ServiceLocator.GetRequiredService<ICompanyService>();
        _documentLeaseStore = ServiceLocator.GetRequiredService<IDocumentLeaseStore>();
        _documentPrintingService = ServiceLocator.GetRequiredService<DocumentPrintingService>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _documentTypeDocumentStatusMappingService = ServiceLocator.GetRequiredService<IDocumentTypeDocumentStatusMappingService>();
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _handlingUnitService = ServiceLocator.GetRequiredService<IHandlingUnitService>();
        _handlingUnitTypeService = ServiceLocator.GetRequiredService<IHandlingUnitTypeService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _lotTypeService = ServiceLocator.GetRequiredService<ILotTypeService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<PackagingConversionDetailViewModel>>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _sequenceCounterService = ServiceLocator.GetRequiredService<ISequenceCounterService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _supplierService = ServiceLocator.GetRequiredService<ISupplierService>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        _documentId = documentId;
    }

    /// <summary>
    /// Set by the view that owns this model.
    /// </summary>
    public Window Window { get; set; } = null!;
    
    /// <summary>
    /// Raised to ask the owning view to close, either on Cancel or when InitializeAsync fails.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Backs IsProductPackagingEnabled. It is true only with an origin stock level, a chosen
    /// operation whose code is not the enum default, and a destination product that has at least
    /// one packaging.
    /// </summary>
    private bool CalculateProductPackagingState()
    {
        if (OriginStockLevel == null)
        {
            return false;
        }

        if (SelectedPackagingConversionOperation == null)
        {
            return false;
        }

        if (SelectedPackagingConversionOperation.Code == default)
        {
            return false;
        }

        if (DocumentModel.DestinationProduct == null)
        {
            return false;
        }

        // The pattern is false for both a null list and an empty one, so either disables the
        // packaging choice.
        if (DocumentModel.DestinationProduct.ProductPackagings?.Count is not > 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any failure while loading, such as a missing "CE" type or a document id that no longer
    /// exists, is logged, shown in a dialog, and the view is asked to close.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        try
        {
            // The barcode processor is ready before data loads, since the allocation dialogs and
            // HandleTextInputAsync use it.
            await _barcodeProcessor.InitializeAsync();

            await RefreshData();

            // The model is built only after RefreshData, because it picks its status, series and
            // destination from the lists filled there.
            if (_documentId == null)
            {
                await PrepareNewDocumentAsync();
            }
            else
            {
                await LoadDocumentAsync(_documentId.Value);
            }
        }
        catch (Exception error)
        {

            _logger.LogError(error, "PackagingConversionDetailVM.InitializeAsync");
            _messageDialogService.Show(error.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.Error);

            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// The order matters. Statuses need _ceDocumentType, and destination locations need the
    /// building set by RefreshTerminal, so only the last three independent refreshes run in
    /// parallel.
    /// </summary>
    protected async Task RefreshData()
    {
        _company = await _companyService.GetAsync();

        var documentTypes = await _documentTypeService.GetAllAsync(null, null, null, false);
        // First throws when no type has code "CE"; InitializeAsync turns that into an error dialog
        // and a close request.
        _ceDocumentType = documentTypes.First(t => t.Code == "CE");

        _terminals = await _terminalService.GetAllAsync(null, null, null, false);

        _lotTypes = await _lotTypeService.GetAllAsync(null, false);

        _documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetAllAsync(null, false);

        var handlingUnitTypes = await _handlingUnitTypeService.GetAllAsync(null, false);
        _palletHandlingUnitType = handlingUnitTypes.First(hut => hut.Code == HandlingUnitType.PalletCode);

        await RefreshDocumentStatuses();

        await RefreshTerminal();

        await Task.WhenAll(
            RefreshDestinationLocations(),
            RefreshSeries(),
            RefreshPackagingConversionOperations());
    }

    /// <summary>
    /// Fills DocumentStatuses with the statuses mapped to "CE" in SortOrder, leaving out mappings
    /// that came back without their status.
    /// </summary>
    protected async Task RefreshDocumentStatuses()
    {
        string[] includes = ["DocumentStatus"];
        var documentTypeDocumentStatusMappings = await _documentTypeDocumentStatusMappingService.GetByDocumentTypeIdAsync(_ceDocumentType!.Id!.Value, includes);
        var documentStatuses = documentTypeDocumentStatusMappings
            .OrderBy(dsm => dsm.SortOrder)
            .Where(dsm => dsm.DocumentStatus != null)
            .Select(dsm => dsm.DocumentStatus!)
            .ToList();
        
        // The bound collection is changed on the UI thread, and it is cleared and refilled so
        // bindings keep the same instance.
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            DocumentStatuses.Clear();

            foreach (var documentStatus in documentStatuses)
            {
                DocumentStatuses.Add(documentStatus);
            }
        });
    }

    /// <summary>
    /// Reads the terminal from the session's TerminalId. A terminal with no series or location
    /// makes the .Value calls throw.
    /// </summary>
    protected async Task RefreshTerminal()
    {
        _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value);

        _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value);

        _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId!.Value);
        // Only one level is climbed. A terminal in a sub-location uses its parent as the building;
        // a terminal placed directly on a top-level location uses that location.
        if (_terminalBuilding.ParentId != null)
        {
            _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value);
        }
    }

    /// <summary>
    /// Reloads all series and keeps the model's current series by Id, so the combo stays bound to
    /// an instance in the new list.
    /// </summary>
    protected async Task RefreshSeries()
    {
        var series = await _seriesService.GetAllAsync(null, false);

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var selectedSeriesId = DocumentModel.Series?.Id;
            Series.Clear();

            foreach (var s in series)
            {
                Series.Add(s);
            }

            // If the old series is missing from the reloaded list, the model's series becomes
            // null.
            DocumentModel.Series = selectedSeriesId == null ? null : Series.FirstOrDefault(s => s.Id == selectedSeriesId);
        });
    }

    /// <summary>
    /// Narrows the operations to what fits the origin stock, then keeps the current selection by
    /// Code, or falls back to the first operation.
    /// </summary>
    protected async Task RefreshPackagingConversionOperations()
    {
        var operations = PackagingConversionOperation.All;

        if (OriginStockLevel is not null)
        {
            // Packaged egg that already has a packaging offers every operation except Pack.
            // Packaged egg without packaging, any other product type, or no origin at all keeps
            // the full list.
            if (OriginStockLevel.Product.ProductTypeId == ProductType.PackagedEggId)
            {
                if (OriginStockLevel.ProductPackaging is not null)
                {
                    operations = operations.Where(o => o.Code != PackagingConversionOperationCode.Pack).ToList();
                }
            }
            else if (OriginStockLevel.Product.ProductTypeId == ProductType.GradedEggId)
            {
                // Graded egg can only be packed, so Pack is the sole choice.
                operations = operations.Where(o => o.Code == PackagingConversionOperationCode.Pack).ToList();
            }
        }

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var selectedOperationCode = SelectedPackagingConversionOperation?.Code;

            PackagingConversionOperations.Clear();
            foreach (var operation in operations)
            {
                PackagingConversionOperations.Add(operation);
            }

            // If the old operation is no longer in the list, the ??= on the next line picks the
            // first one, so a non-empty list always leaves an operation selected.
            SelectedPackagingConversionOperation = selectedOperationCode == null ? null : PackagingConversionOperations.FirstOrDefault(s => s.Code == selectedOperationCode);
            SelectedPackagingConversionOperation ??= PackagingConversionOperations.FirstOrDefault();
        });
    }

    /// <summary>
    /// Lists stock-holding locations under the terminal's building; the ! means RefreshTerminal
    /// must have run first.
    /// </summary>
    protected async Task RefreshDestinationLocations()
    {
        var locations = await _locationService.GetAllAsync(null, new LocationFilter
        {
            HasStock = true,
            ParentId = _terminalBuilding!.Id!.Value,
        });


        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var selectedDestinationLocationId = DocumentModel.DestinationLocation?.Id;
            DestinationLocations.Clear();

            foreach (var p in locations)
            {
                DestinationLocations.Add(p);
            }

            // As with series, the selected destination is re-matched by Id to an instance in the
            // new list, or cleared if it is gone.
            DocumentModel.DestinationLocation = selectedDestinationLocationId == null ? null : DestinationLocations.FirstOrDefault(p => p.Id == selectedDestinationLocationId);
        });
    }

    /// <summary>
    /// Finds the mapping flagged IsInitial for "CE" and returns the matching entry from
    /// DocumentStatuses. Either First throws if there is no such mapping or if the status was not
    /// loaded.
    /// </summary>
    private DocumentStatus GetInitialDocumentStatus()
    {
        var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _ceDocumentType?.Id && m.IsInitial);
        return DocumentStatuses.First(ds => ds.Id == initialDocumentStatusMapping.DocumentStatusId);
    }

    /// <summary>
    /// These two flags depend on the status inside the model, so they are raised by hand after
    /// every load or model swap.
    /// </summary>
    private void RefreshVisibilities()
    {
        OnPropertyChanged(nameof(IsConfirmButtonVisible));
        OnPropertyChanged(nameof(IsCancelDocumentButtonVisible));
    }

    /// <summary>
    /// A new document starts on today's date with the first destination location, the initial
    /// status, and the terminal's series taken from the loaded list.
    /// </summary>
    private async Task PrepareNewDocumentAsync()
    {
        DocumentModel = new DocumentModel
        {
            Date = DateTime.Today,
            DestinationLocation = DestinationLocations.FirstOrDefault(),
            DocumentStatus = GetInitialDocumentStatus(),
            DocumentType = _ceDocumentType,
            Series = Series.FirstOrDefault(s => s.Id == _terminalSeries.Id)
        };

        // The initial status may itself be final, and then a new document opens in view mode at
        // once.
        var initialDocumentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _ceDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);

        IsClosed = initialDocumentStatusMapping.IsFinal;

        RefreshVisibilities();
    }

    /// <summary>
    /// Loads the document, decides whether this session may edit it, and then swaps it into the
    /// view on the UI thread with its pallets and origin document. It throws if the document is
    /// missing or has no line list.
    /// </summary>
    public async Task LoadDocumentAsync(Guid documentId)
    {
        var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentRMIncludes) ?? throw new Exception("Documento não encontrado");
        if (document.DocumentLines == null)
        {
            throw new Exception("Documento sem linhas");
        }

        // The destination product is loaded as DestinationProductSearch loads it: the include list above lacks it.
        if (document.ProductId != null)
        {
            document.Product = await _productService.FindByIdAsync(document.ProductId.Value, ProductUtil.ProductionRunIncludes);
        }

        var documentModel = new DocumentModel(document);

        // Example: on the first load _documentLease is null, so any existing lease locks the view.
        // After this session's own save, the lease's SessionId matches and the else branch renews
        // the lease by acquiring it again.
        var existingLease = await _documentLeaseStore.FindByDocumentIdAsync(documentModel.Id!.Value);
        if (existingLease != null && _documentLease?.SessionId != existingLease.SessionId)
        {
            documentModel.IsLocked = true;
            IsLeased = true;
            LeasedBy = _terminals.FirstOrDefault(t => t.Id == existingLease.TerminalId)?.Name ?? "Desconhecido";

            // While another terminal holds the lease, every update event for this document
            // triggers a reload. Once that lease is gone, the reload takes the else branch and
            // acquires the lease here. The handler is registered once, on the first locked load.
            _documentUpdatedRegistration ??= RegisterDisposable(_entityEventStore.RegisterHandler<Shared.Events.Events.EntityUpdatedEvent<Document, Guid>>(evt =>
            {
                if (DocumentModel?.Id != evt.EntityId)
                {
                    return;
                }

                _ = LoadDocumentAsync(evt.EntityId).LogExceptions(_logger, nameof(LoadDocumentAsync));
            }));
        }
        else
        {
            IsLeased = false;
            LeasedBy = string.Empty;
            // The lease runs for 30 seconds. Renewing every 15 seconds, and again on each
            // reconnect, keeps it alive while this view is open and the API is reachable.
            _documentLease = await _documentLeaseStore.AcquireAsync(documentModel.Id.Value, _terminal.Id!.Value, TimeSpan.FromSeconds(30));
            // Unsubscribing first keeps a reload from adding a second Connected handler.
            _apiClient.Connected -= RenewDocumentLease;
            _apiClient.Connected += RenewDocumentLease;
            // Each reload replaces the timer, so only one renewal timer runs at a time.
            _timer?.Dispose();
            _timer = new Timer(static s => ((PackagingConversionDetailViewModel)s!).RenewDocumentLease(), this, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // The combos select by reference, so the loaded destination and series are swapped for
            // the listed instances before the model is shown.
            documentModel.DestinationLocation = DestinationLocations.FirstOrDefault(l => l.Id == documentModel.DestinationLocation?.Id) ?? documentModel.DestinationLocation;
            documentModel.Series = Series.FirstOrDefault(s => s.Id == documentModel.Series?.Id) ?? documentModel.Series;
            DocumentModel = documentModel;

            // A status not in the "CE" list is added to it so the combo can still show it;
            // otherwise the listed instance replaces the loaded one so the combo matches by
            // reference.
            if (DocumentModel.DocumentStatus != null)
            {
                var documentStatus = DocumentStatuses.FirstOrDefault(ds => ds.Id == DocumentModel.DocumentStatusId);
                if (documentStatus == null)
                {
                    DocumentStatuses.Add(DocumentModel.DocumentStatus);
                }
                else
                {
                    DocumentModel.DocumentStatus = documentStatus;
                }
            }

            // HandlingUnits is rebuilt from the destination pallets referenced by the saved
            // allocations, so after a save it holds exactly the pallets that the document points
            // to.
            var handlingUnitIds = document.DocumentLines
                .SelectMany(dl => dl.DocumentLineAllocations ?? [])
                .Where(dla => dla.DestinationHandlingUnitId != null)
                .Select(dla => dla.DestinationHandlingUnitId!.Value)
                .ToList();

            var handlingUnits = await _handlingUnitService.GetByIdsAsync(handlingUnitIds);
            HandlingUnits.Clear();
            foreach (var hu in handlingUnits)
            {
                HandlingUnits.Add(hu);
            }

            // Lines may come from an earlier document, and this type allows at most one distinct
            // origin document; two or more make the load throw.
            var originDocumentIds = document.DocumentLines
                .Where(dl => dl.OriginDocumentId != null)
                .Select(dl => dl.OriginDocumentId!.Value)
                .Distinct()
                .ToList();
            if (originDocumentIds.Count > 1)
            {
                throw new Exception("Documento possui mais de um documento origem, o que não é permitido para este tipo de documento");
            }
            else if (originDocumentIds.Count > 0)
            {
                OriginDocument = await _documentService.FindByIdAsync(originDocumentIds.First());
            }

            // The mapping of the loaded status decides IsClosed, so finishing or cancelling
            // through SaveAsync plus this reload puts the view into view mode.
            var documentStatusMapping = _documentTypeDocumentStatusMappings.First(m => m.DocumentTypeId == _ceDocumentType?.Id && m.DocumentStatusId == DocumentModel.DocumentStatusId);
            IsClosed = documentStatusMapping.IsFinal;

            RefreshVisibilities();
        });
    }

    /// <summary>
    /// Runs from the timer and on each reconnect. Nothing happens while disconnected; otherwise the
    /// lease is renewed, and if there was none or renewal yields null, a new one is acquired.
    /// </summary>
    private async Task RenewDocumentLease()
    {
        if (_apiClient.IsConnected)
        {
            if (_documentLease != null)
            {
                _documentLease = await _documentLeaseStore.RenewAsync(_documentLease, TimeSpan.FromSeconds(30));
            }

            _documentLease ??= await _documentLeaseStore.AcquireAsync(DocumentModel.Id!.Value, _terminal.Id!.Value, TimeSpan.FromSeconds(30));
        }
    }

    private void DocumentLines_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Forwards changes inside the current model to the bindings and guards that depend on them;
    /// the attributes on DocumentModel only react when the whole model is replaced.
    /// </summary>
    private void DocumentModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DocumentModel.DestinationProduct):
                OnPropertyChanged(nameof(IsProductPackagingEnabled));
                ApplyCommand.NotifyCanExecuteChanged();

                break;

            case nameof(DocumentModel.IsChanged):
                SaveCommand.NotifyCanExecuteChanged();
                break;

            // A lock arriving on the model switches the editor to view mode and disables the edit
            // commands.
            case nameof(DocumentModel.IsLocked):
                OnPropertyChanged(nameof(IsViewMode));
                EditDocumentLineAllocationCommand.NotifyCanExecuteChanged();
                DeleteComponentAllocationCommand.NotifyCanExecuteChanged();
                RemoveLineCommand.NotifyCanExecuteChanged();
                break;
        }

    }

    /// <summary>
    /// Only the Pack operation has a case here; any other operation code leaves the document as it
    /// is.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task Apply()
    {
        if (OriginStockLevel == null)
        {
            return;
        }

        if (SelectedPackagingConversionOperation == null)
        {
            return;
        }

        if (DocumentModel.DestinationProduct == null)
        {
            return;
        }

        if (Quantity <= 0)
        {
            return;
        }

        switch (SelectedPackagingConversionOperation.Code)
        {
            case PackagingConversionOperationCode.Pack:
                await TryPackAsync();
                break;
        }
    }


    /// <summary>
    /// Repeats Apply's checks and adds a selected BOM and the Pack code, then rebuilds the document
    /// lines: one finished-product line plus packing-material component lines.
    /// </summary>
    private async Task TryPackAsync()
    {
        if (OriginStockLevel == null)
        {
            return;
        }
        if (SelectedPackagingConversionOperation == null)
        {
            return;
        }
        if (SelectedBom == null)
        {
            return;
        }

        if (DocumentModel.DestinationProduct == null)
        {
            return;
        }

        if (Quantity <= 0)
        {
            return;
        }

        if (SelectedPackagingConversionOperation.Code != PackagingConversionOperationCode.Pack)
        {
            return;
        }


        try
        {
            // Every Apply starts from an empty line list, so earlier lines and their allocations
            // are discarded rather than added to.
            DocumentModel.DocumentLines.Clear();

            var finishedProductLine = DocumentUtil.GetOrCreateFinishedProductLine(DocumentModel, DocumentModel.DestinationProduct, SelectedBom, SelectedProductPackaging);
            // Recalculates the finished line right after the helper returns it, before any
            // component lines are added.
            finishedProductLine.RecalculateQuantity();

            // The BOM's packing-material lines are added only when the origin is graded egg;
            // product lines of any other type in the BOM are skipped.
            if(OriginStockLevel.Product.ProductTypeId == ProductType.GradedEggId)
            {
                if(SelectedBom == null)
                {
                    return;
                }

                var numberOfCodigosBarrasPerLine = 1;
                foreach (var bomLine in SelectedBom.Lines)
                {
                    Product bomProduct = bomLine.Product;
                    if (bomProduct.ProductType.Code != "packingmaterial")
                    {
                        continue;
                    }

                    // Example: a BOM line of 2 units with Quantity 10 gives 2 × 1 × 10 = 20 units
                    // of that material.
                    decimal bomLineQty = bomLine.ProductQuantity * numberOfCodigosBarrasPerLine * Quantity;

                    DocumentUtil.GetOrCreateComponentLine(DocumentModel, bomProduct, bomLineQty);
                }

            }

            // Packaging lines are added for any origin type. Example: a packaging line of 1 label
            // with Quantity 10 asks for 10 labels.
            if (SelectedProductPackaging != null)
            {
                foreach (var bomLine in SelectedProductPackaging.ProductPackagingLines)
                {
                    Product bomProduct = bomLine.Product;
                    if (bomProduct.ProductType.Code != "packingmaterial")
                    {
                        continue;
                    }

                    decimal bomLineQty = bomLine.Quantity * Quantity;

                    DocumentUtil.GetOrCreateComponentLine(DocumentModel, bomProduct, bomLineQty);
                }
            }
        }
        catch (Exception error)
        {
            // A failure partway leaves whatever lines were already built, and the error is shown
            // in a dialog.
            _messageDialogService.ShowError(error.Message, "");
        }
    }

    /// <summary>
    /// Enables Apply under the same conditions TryPackAsync checks first, minus the BOM and
    /// operation code.
    /// </summary>
    private bool CanApply()
    {
        if (OriginStockLevel == null)
        {
            return false;
        }

        if (SelectedPackagingConversionOperation == null)
        {
            return false;
        }

        if (DocumentModel.DestinationProduct == null)
        {
            return false;
        }

        if (Quantity <= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Opens the receipt allocation dialog on a snapshot of the document and the current pallet
    /// list. A dismissed dialog or one with no result gives null.
    /// </summary>
    protected async Task<DocumentLineAllocation?> ShowDocumentLineAllocationReceiptDialog(DocumentLineAllocation documentLineAllocation, DocumentLine documentLine)
    {
        var dialog = new TerminalDialogs.DocumentLineAllocationReceiptDialog(false, DocumentModel.GetEntity(), documentLine, documentLineAllocation, HandlingUnits.ToList(), _barcodeProcessor);
        if (dialog.ShowDialog() == null || dialog.Result == null)
        {
            return null;
        }

        return dialog.Result;
    }

    /// <summary>
    /// Edits a copy of the allocation; the grid row is replaced only when the dialog returns a
    /// result, so cancelling leaves the original as it was.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditDocumentLineAllocation))]
    public async Task EditDocumentLineAllocation(DocumentLineAllocationModel documentLineAllocation)
    {
        // The match is by reference, so the exact allocation instance shown in the grid is found.
        var documentLine = DocumentModel.DocumentLines.FirstOrDefault(dl => dl.DocumentLineAllocations.Any(dla => dla == documentLineAllocation));
        if (documentLine is null)
        {
            return;
        }

        // GetClone is applied to the entity, so the dialog never changes the allocation still
        // shown in the grid.
        var originalDocumentLineAllocation = documentLineAllocation.GetEntity();

        var documentLineAllocationClone = originalDocumentLineAllocation.GetClone();
        var editedDocumentLineAllocation = await ShowDocumentLineAllocationReceiptDialog(documentLineAllocationClone, documentLine.GetEntity());
        if (editedDocumentLineAllocation is null)
        {
            return;
        }

        var index = documentLine.DocumentLineAllocations.IndexOf(documentLineAllocation);
        if (index == -1)
        {
            return;
        }

        // The edited entity is wrapped in a new model at the same index, keeping the row's
        // position in the grid.
        documentLine.DocumentLineAllocations[index] = new DocumentLineAllocationModel(editedDocumentLineAllocation);

        documentLine.DocumentLineAllocations.Remove(documentLineAllocation);

        documentLine.RecalculateQuantity();
    }

    private bool CanEditDocumentLineAllocation(DocumentLineAllocationModel? documentLineAllocation)
    {
        if (IsViewMode)
        {
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Lets the user pick one stock level of the given product, leaving out stock in transit; null
    /// if nothing is chosen.
    /// </summary>
    private static async Task<StockLevel?> SearchStockLevel(Product product)
    {
        var dialog = new TerminalDialogs.StockLevelSearchDialog(new InventoryFilter
        {
            ProductIds = [product.Id!.Value],
            IncludeTransit = false,
        }, false);
        if (dialog.ShowDialog() == null || dialog.Result == null)
        {
            return null;
        }

        return dialog.Result;
    }

    /// <summary>
    /// Adds a stock allocation to a component line from the stock-level search. Nothing happens in
    /// view mode, for a line without a product, or when the search is cancelled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddComponentAllocation))]
    public async Task AddComponentAllocation(DocumentLineModel documentLine)
    {
        if (IsViewMode)
        {
            return;
        }

        if (documentLine?.Product == null)
        {
            return;
        }

        var stockLevel = await SearchStockLevel(documentLine.Product.GetEntity());
        if (stockLevel == null)
        {
            return;
        }

        await AddStockLevelAllocation(documentLine, stockLevel);
    }

    /// <summary>
    /// Shared by AddComponentAllocation and HandleTextInputAsync. It turns one stock level into an
    /// allocation on the given line and recalculates that line's quantity.
    /// </summary>
    private async Task AddStockLevelAllocation(DocumentLineModel documentLine, StockLevel stockLevel)
    {
        // The product is reloaded with MinimalIncludes; if it is not found, nothing is added.
        var product = await _productService.FindByIdAsync(stockLevel.Product.Id!.Value, ProductUtil.MinimalIncludes);
        if (product == null)
        {
            return;
        }

        var selectedProductModel = new ProductModel(product);

        // Only stock on a pallet is checked for a repeat. The same pallet, location, product and
        // lot already on this line is refused with "Volume já lido"; loose stock can be added more
        // than once.
        if (stockLevel.HandlingUnit != null)
        {
            var exists = documentLine.DocumentLineAllocations.FirstOrDefault(dla =>
                dla.OriginLocationId == stockLevel.Location.Id &&
                dla.ProductId == selectedProductModel.Id &&
                dla.Lot?.Code == stockLevel.Lot?.Code &&
                dla.OriginHandlingUnit?.Id == stockLevel.HandlingUnit.Id);
            if (exists != null)
            {
                _toastManager.ShowError("Volume já lido", "Erro", "WindowArea");
                return;
            }
        }

        // Stock is held in base units and converted to the line's unit. Example: 360 base units at
        // a factor of 30 gives 12; an ordered quantity of 10 caps it at 10; 20 units at a factor
        // of 30 gives 0.67, which Math.Max raises to 1.
        var quantity = stockLevel.Quantity / documentLine.SelectedUomOption!.ToBaseFactor;
        if (documentLine.OrderedQuantity > 0)
        {
            quantity = Math.Min(quantity, documentLine.OrderedQuantity);
        }

        quantity = Math.Max(quantity, 1);

        // The destination pallet stays empty until PackLines, and SaveAsync fills in the
        // destination location.
        var documentLineAllocation = new DocumentLineAllocationModel
        {
            OriginLocation = stockLevel.Location,
            Product = selectedProductModel,
            Lot = stockLevel.Lot,
            OriginHandlingUnit = stockLevel.HandlingUnit,
            DestinationHandlingUnit = null,
            ProductPackaging = null,
            Quantity = quantity,
            UOM = documentLine.UOM,
            SelectedUomOption = documentLine.SelectedUomOption,
        };

        documentLine.DocumentLineAllocations.Add(documentLineAllocation);
        documentLine.RecalculateQuantity();
    }

    /// <summary>
    /// Guards AddComponentAllocation with the same view-mode and product checks it makes itself.
    /// </summary>
    private bool CanAddComponentAllocation(DocumentLineModel? documentLineModel)
    {
        if (IsViewMode)
        {
            return false;
        }

        if (documentLineModel?.Product == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same pattern as the receipt dialog, but it opens the selection dialog used for component
    /// allocations.
    /// </summary>
    protected async Task<DocumentLineAllocation?> ShowDocumentLineAllocationDetailDialog(DocumentLineAllocation documentLineAllocation, DocumentLine documentLine)
    {
        var dialog = new TerminalDialogs.DocumentLineAllocationSelectionDialog(false, DocumentModel.GetEntity(), documentLine, documentLineAllocation, HandlingUnits.ToList(), _barcodeProcessor);
        if (dialog.ShowDialog() == null || dialog.Result == null)
        {
            return null;
        }

        return dialog.Result;
    }

    /// <summary>
    /// Same copy, edit and replace flow as EditDocumentLineAllocation, using the selection dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditComponentAllocation))]
    public async Task EditComponentAllocation(DocumentLineAllocationModel documentLineAllocation)
    {
        // The match is by reference on the allocation instance being edited.
        var documentLine = DocumentModel.DocumentLines.FirstOrDefault(dl => dl.DocumentLineAllocations.Any(dla => dla == documentLineAllocation));
        if (documentLine is null)
        {
            return;
        }

        var originalDocumentLineAllocation = documentLineAllocation.GetEntity();

        var documentLineAllocationClone = originalDocumentLineAllocation.GetClone();
        var editedDocumentLineAllocation = await ShowDocumentLineAllocationDetailDialog(documentLineAllocationClone, documentLine.GetEntity());
        if (editedDocumentLineAllocation is null)
        {
            return;
        }

        var index = documentLine.DocumentLineAllocations.IndexOf(documentLineAllocation);
        if (index == -1)
        {
            return;
        }

        documentLine.DocumentLineAllocations[index] = new DocumentLineAllocationModel(editedDocumentLineAllocation);

        documentLine.DocumentLineAllocations.Remove(documentLineAllocation);

        documentLine.RecalculateQuantity();
    }

    private bool CanEditComponentAllocation(DocumentLineAllocationModel? documentLineAllocation)
    {
        if (IsViewMode)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the line by reference to the allocation, removes it, and recalculates that line; an
    /// allocation not on any line is ignored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteComponentAllocation))]
    public async Task DeleteComponentAllocation(DocumentLineAllocationModel documentLineAllocation)
    {
        var documentLine = DocumentModel.DocumentLines.FirstOrDefault(dl => dl.DocumentLineAllocations.Any(dla => dla == documentLineAllocation));
        if (documentLine is null)
        {
            return;
        }

        documentLine.DocumentLineAllocations.Remove(documentLineAllocation);
        documentLine.RecalculateQuantity();
    }

    private bool CanDeleteComponentAllocation(DocumentLineAllocationModel? documentLineAllocation)
    {
        if (IsViewMode)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Lines that came from an origin document cannot be removed; other lines can, and the
    /// selection then moves to a neighbour.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    public void RemoveLine()
    {
        if (SelectedLine is null)
        {
            return;
        }

        if (SelectedLine.OriginDocumentId != null)
        {
            return;
        }

        var oldIndex = DocumentModel.DocumentLines.IndexOf(SelectedLine);

        DocumentModel.DocumentLines.Remove(SelectedLine);

        if (DocumentModel.DocumentLines.Count == 0)
        {
            return;
        }

        // Example: removing the third of three lines leaves two, so the selection moves to index
        // min(2, 1) = 1, the new last line.
        var newIndex = Math.Min(oldIndex, DocumentModel.DocumentLines.Count - 1);

        SelectedLine = DocumentModel.DocumentLines[newIndex];
    }

    private bool CanRemoveLine()
    {
        if (IsViewMode)
        {
            return false;
        }

        if (SelectedLine is null)
        {
            return false;
        }

        if (SelectedLine.OriginDocumentId != null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates one pallet-type handling unit through DocumentUtil. On failure it shows the first
    /// error and returns null.
    /// </summary>
    private async Task<HandlingUnit?> TryCreateHandlingUnitAsync()
    {
        var createResult = await DocumentUtil.TryCreateHandlingUnitAsync(DocumentModel, _company, _palletHandlingUnitType!.Id!.Value, _sequenceCounterService, _handlingUnitService);
        if (createResult.Ok)
        {
            return createResult.Value;
        }

        _messageDialogService.Show(createResult.FirstErrorMessage(), "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
        return null;
    }

    /// <summary>
    /// Puts every allocation that has no destination pallet onto newly created pallets, saves the
    /// document, and prints a label for each pallet created.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPackLines))]
    public async Task PackLines()
    {
        // Allocations already on a pallet are left alone, so running it again only packs what was
        // added since.
        var allocations = DocumentModel.DocumentLines.SelectMany(dl => dl.DocumentLineAllocations).Where(dla => dla.DestinationHandlingUnit == null).ToList();
        if (allocations.Count == 0)
        {
            _messageDialogService.Show("Não existem produtos para paletizar", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Warning);
            return;
        }

        // By default all unpacked allocations go on one pallet. For an outgoing document type they
        // are split so each product gets its own pallet.
        IEnumerable<List<DocumentLineAllocationModel>> splitAllocations = new[] { allocations };

        if (DocumentModel.DocumentType.OperationType == OperationType.Outgoing)
        {
            splitAllocations = allocations.GroupBy(dla => dla.Product.Id)
                .Select(g => g.ToList());
        }

        List<HandlingUnit> created = [];
        foreach (var group in splitAllocations)
        {
            var handlingUnit = await TryCreateHandlingUnitAsync();
            if (handlingUnit is null)
            {
                // If a pallet cannot be created, that group's allocations keep no destination
                // pallet and the loop moves on to the next group.
                continue;
            }

            HandlingUnits.Add(handlingUnit);
            created.Add(handlingUnit);
            foreach (var documentLineAllocation in group)
            {
                documentLineAllocation.DestinationHandlingUnit = handlingUnit;
            }
        }

        // Saving reloads the document and rebuilds HandlingUnits from the saved allocations.
        // Labels are printed only after a successful save, so they refer to saved pallets; a
        // failed save leaves the packed lines as unsaved changes.
        await Save();
        if (DocumentModel.IsChanged)
        {
            return;
        }

        // Automatically print created pallet labels after save.
        foreach (var hu in created)
        {
            await TryPrintHandlingUnit(hu);
        }
    }

    private bool CanPackLines()
    {
        if (IsViewMode)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Closes without saving; the lease is released when the view model is disposed.
    /// </summary>
    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Shows the validator's reason in a dialog and returns false if the document fails validation.
    /// </summary>
    protected bool Validate(Document document)
    {
        var validResult = _documentValidator.Validate(document);
        if (!validResult.IsValid)
        {
            _messageDialogService.ShowError(validResult.Reason, "Erro Validação");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shared save path. It returns the saved document's id, or null when validation or the save
    /// fails, with the error already shown.
    /// </summary>
    private async Task<Guid?> SaveAsync(DocumentStatus? newDocumentStatus = null)
    {
        // Every allocation takes the document's destination location before the entity is built,
        // so a change of destination applies to all lines.
        foreach (var line in DocumentModel.DocumentLines)
        {
            foreach (var allocation in line.DocumentLineAllocations)
            {
                allocation.DestinationLocation = DocumentModel.DestinationLocation;
            }
        }

        var document = DocumentModel.GetEntity();
        // The new status and the line filter are applied to a clone, so a rejected or failed save
        // leaves the model on screen unchanged.
        var clone = document.GetClone();
        if (newDocumentStatus != null)
        {
            clone.DocumentStatus = newDocumentStatus;
            clone.DocumentStatusId = newDocumentStatus.Id;
        }

        // Only Receipt and Issue lines, and lines of any other type that have a product, are sent.
        clone.DocumentLines = [.. clone.DocumentLines.Where(dl => dl.DocumentLineType == DocumentLineType.Receipt || dl.DocumentLineType == DocumentLineType.Issue || dl.Product != null)];

        if (!Validate(clone))
        {
            return null;
        }
        
        // IsBusy is set only after validation passes, and the finally block resets it on success
        // and on failure alike.
        IsBusy = true;

        try
        {
            return await _documentService.SaveDocumentAsync(clone);
        }
        catch (Exception exception)
        {
            // Collects the message of each exception in the inner chain, one per line, for both
            // the log and the dialog.
            var messageBuilder = new StringBuilder();
            var ex = exception;
            while (ex is not null)
            {
                messageBuilder.AppendLine(ex.Message);
                ex = ex.InnerException;
            }

            _logger.LogError("Error saving document: {ErrorMessage}", messageBuilder.ToString());
            _messageDialogService.ShowError("Erro: " + messageBuilder?.ToString(), "Erro");
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    
    /// <summary>
    /// Saves and then reloads, which renews the lease, rebuilds the pallets, and resets the change
    /// tracking.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save()
    {
        // The message is chosen before saving, because the reload afterwards gives the document an
        // Id either way.
        var message = DocumentModel.Id == null ? "Documento Criado!" : "Documento Atualizado!";
        
        var documentId = await SaveAsync();
        if (!documentId.HasValue)
        {
            return;
        }

        await LoadDocumentAsync(documentId.Value);

        _toastManager.Show(message, "Successo", "WindowArea");
    }

    /// <summary>
    /// Save needs an editable view and unsaved changes in the model.
    /// </summary>
    protected bool CanSave()
    {
        if (IsViewMode)
        {
            return false;
        }

        if (!DocumentModel.IsChanged)
        {
            return false;
        }

        return true;
    }

    
    /// <summary>
    /// Saves with the "finished" status; the reload then takes the final mapping and puts the view
    /// into view mode.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAndFinish))]
    public async Task SaveAndFinish()
    {
        var finishedDocumentStatus = DocumentStatuses.First(ds => ds.Code == "finished");
        // Example: a line ordered at 10 with allocations of 4 and 3 (7 in total) is not satisfied,
        // so the user must confirm before finishing.
        if(DocumentModel.DocumentLines.Any(dl => dl.OrderedQuantity > (dl.DocumentLineAllocations?? []).Sum(dla => dla.Quantity)))
        {
            var dlgResult = _messageDialogService.Show("Existem linha não satisfeitas\n Tem a certeza que quer fechar o documento?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question);
            if(dlgResult == MessageDialogResult.No)
            {
                return;
            }
        }

        var documentId = await SaveAsync(finishedDocumentStatus);
        if (!documentId.HasValue)
        {
            return;
        }

        await LoadDocumentAsync(documentId.Value);
        
        _toastManager.Show("Documento Finalizado!", "Successo", "WindowArea");        
    }

    /// <summary>
    /// Allowed only for "draft" or "open" documents in an editable view.
    /// </summary>
    protected bool CanSaveAndFinish()
    {
        if (IsViewMode)
        {
            return false;
        }

        if (DocumentModel.DocumentStatus == null)
        {
            return false;
        }

        List<string> visibleDocumentStatusCodes = ["draft", "open"];
        if (!visibleDocumentStatusCodes.Contains(DocumentModel.DocumentStatus.Code))
        {
            return false;
        }
        
        return true;
    }

    
    /// <summary>
    /// Saves the document with the "canceled" status after an OK confirmation; First throws if that
    /// status is not in the "CE" list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelDocument))]
    public async Task CancelDocument()
    {
        var dlgResult = _messageDialogService.Show("Tem a certeza que quer cancelar este documento?\nEsta ação não pode ser anulada.", "Confirmação", MessageDialogButton.OKCancel, MessageDialogIcon.Question);
        if (dlgResult != MessageDialogResult.OK)
        {
            return;
        }

        var canceledDocumentStatus = DocumentStatuses.First(ds => ds.Code == "canceled");

        var documentId = await SaveAsync(canceledDocumentStatus);
        if (!documentId.HasValue)
        {
            return;
        }

        await LoadDocumentAsync(documentId.Value);
        
        _toastManager.Show("Documento Cancelado!", "Successo", "WindowArea");
    }

    /// <summary>
    /// Same rule as finishing: only "draft" or "open" documents in an editable view.
    /// </summary>
    protected bool CanCancelDocument()
    {
        if (IsViewMode)
        {
            return false;
        }

        if (DocumentModel.DocumentStatus == null)
        {
            return false;
        }

        List<string> visibleDocumentStatusCodes = ["draft", "open"];
        if (!visibleDocumentStatusCodes.Contains(DocumentModel.DocumentStatus.Code))
        {
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanPrintDocument))]
    private async Task PrintDocument()
    {
        if (DocumentModel.Id == null)
        {
            return;
        }

        // The document prints as the terminal is set up to print CE documents.
        try
        {
            // The terminal is read again with its edit includes so that its print settings per
            // document type are loaded.
            var terminal = await _terminalService.FindByIdAsync(_terminal.Id!.Value, TerminalUtil.EditIncludes);
            var printOptions = new TerminalModel(terminal!).GetDocumentPrintOptions(_ceDocumentType!.Id!.Value);
            if (!printOptions.IsValid())
            {
                throw new Exception("Configuração de impressão inválida ou incompleta");
            }

            // Any failure here, invalid settings included, ends up as an error toast instead of
            // stopping the command.
            await _documentPrintingService.PrintDocument(DocumentModel.Id.Value, printOptions.Printer!, printOptions.ReportFileId!, printOptions.NumCopies, false);
        }
        catch (Exception exception)
        {
            _toastManager.ShowError("Erro impressão: " + exception.Message, "Erro", "WindowArea");
        }
    }

    /// <summary>
    /// Printing needs a saved document.
    /// </summary>
    private bool CanPrintDocument()
    {
        if (DocumentModel.Id == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds filesystem print options from the terminal's pallet-label settings. If they are not
    /// valid, it asks the user in a settings dialog and stores what they choose.
    /// </summary>
    private async Task<PrintOptions?> GetPalletLabelsPrintOptionsAsync()
    {
        var terminal = _terminal;

        // Copies are at least 1; a terminal set to 0 copies prints one.
        var printOptions = new PrintOptions(
            PrinterType.Filesystem,
            terminal?.PalletLabelPrinter ?? string.Empty,
            null,
            terminal?.PalletLabelReport ?? string.Empty,
            Math.Max(terminal?.PalletLabelNumCopies ?? 1, 1));

        if (printOptions.IsValid())
        {
            return printOptions;
        }

        var dialog = new TerminalDialogs.ReportTypePrintSettingsDialog(
            "palletlabels",
            printOptions.Printer,
            printOptions.ReportFileId);

        dialog.ShowDialog();

        if (dialog.DialogResult != true || dialog.Result is null)
        {
            return null;
        }

        // Storing the chosen settings means the next print finds them valid and skips the dialog.
        await SavePalletLabelsPrintOptions(dialog.Result);

        return dialog.Result;
    }

    /// <summary>
    /// Writes the settings both to the cached terminal, so this session sees them at once, and to a
    /// freshly loaded copy with edit includes that is then saved.
    /// </summary>
    private async Task SavePalletLabelsPrintOptions(PrintOptions printOptions)
    {
        if (_terminal is null || !printOptions.IsValid())
        {
            return;
        }

        _terminal.PalletLabelPrinter = printOptions.Printer;
        _terminal.PalletLabelReport = printOptions.ReportFileId;
        _terminal.PalletLabelNumCopies = printOptions.NumCopies;

        var editTerminal = await _terminalService.FindByIdAsync(_terminal.Id!.Value, TerminalUtil.EditIncludes);
        if (editTerminal is null)
        {
            return;
        }

        editTerminal.PalletLabelPrinter = printOptions.Printer;
        editTerminal.PalletLabelReport = printOptions.ReportFileId;
        editTerminal.PalletLabelNumCopies = printOptions.NumCopies;

        await _terminalService.SaveAsync(editTerminal);
    }

    /// <summary>
    /// Prints pallet labels for the current document. A given pallet is sent as a one-item
    /// identifier list; with no pallet the list is null.
    /// </summary>
    private async Task TryPrintHandlingUnit(HandlingUnit? handlingUnit = null)
    {
        var printOptions = await GetPalletLabelsPrintOptionsAsync();
        if (printOptions == null)
        {
            return;
        }

        try
        {
            // Uses DocumentModel.Id!, so callers run this only for a saved document; PackLines
            // reaches it only after a save succeeds.
            await _documentPrintingService.PrintPalletLabels(
                DocumentModel.Id!.Value,
                printOptions.Printer,
                printOptions.ReportFileId,
                printOptions.NumCopies,
                handlingUnit?.HandlingUnitIdentifier != null ? [handlingUnit.HandlingUnitIdentifier] : null);
        }
        catch (Exception exception)
        {
            _toastManager.ShowError("Erro impressão: " + exception.Message, "Erro", "WindowArea");
        }
    }

    /// <summary>
    /// With no pallets on the document it shows an error instead of printing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintAllLabels))]
    private async Task PrintAllLabels()
    {
        if (DocumentModel.Id == null)
        {
            return;
        }

        if (HandlingUnits.Count == 0)
        {
            _toastManager.ShowError("Nenhum volume paletizado para imprimir", "", "");
            return;
        }

        await TryPrintHandlingUnit(null);
    }

    private bool CanPrintAllLabels()
    {
        if (DocumentModel.Id == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reprints the label of the pallet with the greatest HandlingUnitIdentifier.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintLastLabel))]
    private async Task PrintLastLabel()
    {
        if (DocumentModel.Id == null)
        {
            return;
        }

        if (HandlingUnits.Count == 0)
        {
            _toastManager.ShowError("Nenhum volume paletizado para imprimir", "", "");
            return;
        }

        var handlingUnit = HandlingUnits.OrderByDescending(hu => hu.HandlingUnitIdentifier).First();
        await TryPrintHandlingUnit(handlingUnit);
    }

    private bool CanPrintLastLabel()
    {
        if (DocumentModel.Id == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A scanned pallet or item label allocates that stock to the line of its product, as picking it
    /// from the stock list does.
    /// </summary>
    public async Task HandleTextInputAsync(string text)
    {
        // Scans are ignored in view mode, so a locked or closed document cannot gain allocations.
        if (IsViewMode)
        {
            return;
        }

        // The caller is the dialog's async void key handler, so a failure is shown here rather than
        // left to end the program.
        try
        {
            var reading = _barcodeProcessor.Read(text);
            // Looks only at stock of the products already on the document's lines, so a label for
            // any other product is reported as not found.
            var stockLevels = await ServiceLocator.GetRequiredService<IInventoryService>().GetStockLevelsAsync(new InventoryFilter
            {
                ProductIds = DocumentModel.DocumentLines.Where(l => l.Product != null).Select(l => l.Product!.Id!.Value).ToList(),
                IncludeTransit = false,
            }, true, true);
            // A pallet match comes first. Otherwise stock of the scanned product whose lot matches
            // the reading is used.
            var stockLevel = stockLevels.FirstOrDefault(l => reading.Matches(l.HandlingUnit))
                ?? stockLevels.FirstOrDefault(l => l.ProductId == reading.Product?.Id && reading.Matches(l.Lot));
            // The allocation goes to the first line with the stock's product; if no stock or no
            // line matches, the scanned text is shown in the error.
            var documentLine = DocumentModel.DocumentLines.FirstOrDefault(l => l.Product?.Id == stockLevel?.ProductId);
            if (stockLevel == null || documentLine == null)
            {
                _toastManager.ShowError($"Volume não encontrado: {text}", "Erro", "WindowArea");
                return;
            }

            await AddStockLevelAllocation(documentLine, stockLevel);
        }
        catch (Exception ex)
        {
            _toastManager.ShowError("Erro interno ao ler codigo barras: " + ex.Message, "Erro", "WindowArea");
        }
    }

    /// <summary>
    /// The timer is stopped and the Connected handler removed before the lease is released, so no
    /// renewal can run after the release.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        _timer?.Dispose();
        _timer = null;

        _apiClient.Connected -= RenewDocumentLease;
        
        if (_documentLease != null)
        {
            await _documentLeaseStore.ReleaseAsync(_documentLease);    
        }

        await base.DisposeAsyncCore();
    }

    [RelayCommand]
    private void OriginStockLevelClear()
    {
        OriginStockLevel = null;
    }

    /// <summary>
    /// Offers only non-virtual, non-transit stock of packaged or graded egg, the two origin types
    /// RefreshPackagingConversionOperations handles.
    /// </summary>
    [RelayCommand]
    private void OriginStockLevelSearch()
    {
        var filter = new InventoryFilter
        {
            ProductTypeIds = [ProductType.PackagedEggId, ProductType.GradedEggId],
            IncludeVirtual = false,
            IncludeTransit = false
        };
        var dialog = new TerminalDialogs.StockLevelSearchDialog(filter, true);
        if (dialog.ShowDialog() != true || dialog.Result == null)
        {
            return;
        }

        // Setting the origin refilters the operations through OnOriginStockLevelChanged.
        OriginStockLevel = dialog.Result;
    }

    /// <summary>
    /// Clearing the product disables packaging and Apply through DocumentModel_PropertyChanged.
    /// </summary>
    [RelayCommand]
    private void DestinationProductClear()
    {
        DocumentModel.DestinationProduct = null;
    }

    /// <summary>
    /// Lets the user choose the product to convert into. For a graded-egg origin the search is
    /// limited to packaged egg of the same grade; other origins search all products.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDestinationProductSearch))]
    private async Task DestinationProductSearch()
    {
        if (OriginStockLevel == null)
        {
            return;
        }

        if (SelectedPackagingConversionOperation == null)
        {
            return;
        }

        var filter = new ProductFilter
        {
        };
        
        if (OriginStockLevel.Product.ProductTypeId == ProductType.GradedEggId)
        {
            filter.ProductTypeIds = [ProductType.PackagedEggId];
            // EggGradeId! requires graded-egg products to carry a grade; one without a grade makes
            // this throw.
            filter.EggGradeIds = [OriginStockLevel.Product.EggGradeId!.Value];
        }

        var dialog = new TerminalDialogs.ProductSearchDialog(filter, false, false);
        if (dialog.ShowDialog() == null || dialog.Result == null)
        {
            return;
        }

        // Reloaded with ProductionRunIncludes, the same includes LoadDocumentAsync uses, so the
        // product has its packagings for CalculateProductPackagingState.
        var product = await _productService.FindByIdAsync(dialog.Result.Id!.Value, ProductUtil.ProductionRunIncludes);

        DocumentModel.DestinationProduct = product!;
    }

    private bool CanDestinationProductSearch()
    {
        if (OriginStockLevel == null)
        {
            return false;
        }

        if (SelectedPackagingConversionOperation == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Moves the model listeners from the old model to the new one, so a discarded model no longer
    /// drives the commands.
    /// </summary>
    partial void OnDocumentModelChanged(DocumentModel? oldValue, DocumentModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= DocumentModel_PropertyChanged;

            oldValue.DocumentLines.CollectionChanged -= DocumentLines_CollectionChanged;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += DocumentModel_PropertyChanged;

            newValue.DocumentLines.CollectionChanged += DocumentLines_CollectionChanged;
        }

        RefreshVisibilities();
    }

    /// <summary>
    /// Runs whenever the origin stock changes, including when it is cleared. It refilters the
    /// operations first and then re-reads the packaging flag.
    /// </summary>
    async partial void OnOriginStockLevelChanged(StockLevel? oldValue, StockLevel? newValue)
    {
        await RefreshPackagingConversionOperations();

        OnPropertyChanged(nameof(IsProductPackagingEnabled));
    }

    /// <summary>
    /// Recomputed on every read; the code raises a change for it whenever its inputs change.
    /// </summary>
    public bool IsProductPackagingEnabled => CalculateProductPackagingState();
}
