using System.Collections.ObjectModel;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.Validators;
using Shared.DI.Infrastructure;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The RM (goods receipt) document editor behind DocumentRMDetailDialog: a new receipt, a new one from a
/// supplier delivery note (RF), an open one (edited while this terminal holds its lease) or a finished one
/// (read-only). Each line carries one allocation into the header's destination, with the line's lot.
/// </summary>
public partial class DocumentRMDetailViewModel : ViewModelBase
{
    private readonly IApiClient _apiClient;
    private readonly IDocumentLeaseStore _documentLeaseStore;
    private readonly IDocumentService _documentService;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly ILocationService _locationService;
    private readonly ILogger<DocumentRMDetailViewModel> _logger;
    private readonly IMessageDialogService _messageDialogService;
    private readonly ISeriesService _seriesService;
    private readonly SessionManager _sessionManager;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly DocumentValidator _documentValidator = new();

    private readonly Guid? _documentId;
    private readonly Guid? _fromDocumentId;
    private DocumentType? _rmDocumentType;
    private List<DocumentStatus> _documentStatuses = [];
    private Terminal _terminal = null!;
    private DocumentLease? _documentLease;
    private Timer? _timer;
    // Lot codes as loaded, so an edited code on a stored lot becomes a new lot instead of being lost.
    private Dictionary<Guid, string> _loadedLotCodes = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentTitle))]
    [NotifyPropertyChangedFor(nameof(IsViewMode), nameof(IsEditMode))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAndFinishCommand), nameof(AddLineCommand), nameof(SupplierSearchCommand))]
    private DocumentModel _documentModel = new();

    [ObservableProperty]
    private Supplier? _supplier;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private DocumentLineModel? _selectedLine;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewMode), nameof(IsEditMode))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAndFinishCommand), nameof(AddLineCommand), nameof(SupplierSearchCommand), nameof(RemoveLineCommand))]
    private bool _isClosed;

    public ObservableCollection<Location> DestinationLocations { get; } = [];

    public string DocumentTitle => DocumentModel.Id == null
        ? "Criar " + _rmDocumentType?.Description
        : _rmDocumentType?.Description + " " + DocumentModel.Barcode;

    /// <summary>Read-only when another terminal holds the lease or the receipt is no longer open.</summary>
    public bool IsViewMode => DocumentModel.IsLocked || IsClosed;

    public bool IsEditMode => !IsViewMode;

    public event Action? RequestClose;

    public DocumentRMDetailViewModel(Guid? documentId = null, Guid? fromDocumentId = null)
    {
        _apiClient = ServiceLocator.GetRequiredService<IApiClient>();
        _documentLeaseStore = ServiceLocator.GetRequiredService<IDocumentLeaseStore>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<DocumentRMDetailViewModel>>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        _documentId = documentId;
        _fromDocumentId = fromDocumentId;
    }

    protected override async Task InitializeAsync()
    {
        try
        {
            await RefreshData();

            if (_documentId != null)
            {
                await LoadDocumentAsync(_documentId.Value);
            }
            else
            {
                await PrepareNewDocumentAsync();
            }
        }
        catch (Exception error)
        {
            _logger.LogError(error, "DocumentRMDetailVM.InitializeAsync");
            _messageDialogService.Show(error.Message, "Erro interno", MessageDialogButton.OK, MessageDialogIcon.Error);

            // Any failure during loading closes the screen instead of leaving it half-initialised.
            RequestClose?.Invoke();
        }
    }

    private async Task RefreshData()
    {
        var documentTypes = await _documentTypeService.GetAllAsync();
        _rmDocumentType = documentTypes.First(t => t.Code == "RM");
        _documentStatuses = await _documentStatusService.GetAllAsync();

        _terminal = (await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value))!;
        // The destinations are the stock locations of the terminal's building (its location's parent, one
        // level up, or the location itself).
        var location = (await _locationService.FindByIdAsync(_terminal.LocationId!.Value))!;
        var buildingId = location.ParentId ?? location.Id;
        var locations = await _locationService.GetAllAsync(null, new LocationFilter { HasStock = true, ParentId = buildingId });

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            DestinationLocations.Clear();
            foreach (var l in locations)
            {
                DestinationLocations.Add(l);
            }
        });
    }

    private async Task PrepareNewDocumentAsync()
    {
        var documentModel = new DocumentModel
        {
            Date = DateTime.Today,
            DestinationLocation = DestinationLocations.FirstOrDefault(),
            DocumentStatus = _documentStatuses.First(s => s.Id == DocumentStatus.OpenId),
            DocumentType = _rmDocumentType,
            Series = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value),
        };

        if (_fromDocumentId != null)
        {
            // A receipt from a delivery note takes its supplier and one line per RF line, for what is still to
            // receive, each linked to the RF line it receives.
            var rf = await _documentService.FindByIdAsync(_fromDocumentId.Value, DocumentUtil.DocumentRFIncludes)
                ?? throw new Exception("Documento não encontrado");
            var received = await _documentService.GetFulfilledQuantitiesAsync([rf.Id!.Value]);
            Supplier = rf.Supplier;
            foreach (var rfLine in rf.DocumentLines.OrderBy(l => l.LineNumber))
            {
                var line = new DocumentLineModel(new DocumentLine
                {
                    LineNumber = documentModel.DocumentLines.Count + 1,
                    Product = rfLine.Product,
                    UOM = rfLine.UOM,
                    UOMId = rfLine.UOMId,
                    MainUOMId = rfLine.MainUOMId,
                    UOMToMainNumerator = rfLine.UOMToMainNumerator,
                    UOMToMainDenominator = rfLine.UOMToMainDenominator,
                    OrderedQuantity = rfLine.Quantity,
                    Quantity = Math.Max(rfLine.Quantity - received.GetValueOrDefault(rfLine.Id!.Value), 0),
                    OriginDocumentId = rf.Id,
                    OriginDocumentLineId = rfLine.Id,
                    DocumentLineAllocations = [new DocumentLineAllocation { Lot = new Lot() }],
                });
                documentModel.DocumentLines.Add(line);
            }
        }

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            DocumentModel = documentModel;
            IsClosed = false;
        });
    }

    public async Task LoadDocumentAsync(Guid documentId)
    {
        var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentRMIncludes)
            ?? throw new Exception("Documento não encontrado");

        // Every line is edited through one allocation with a lot, made here when the line has none.
        foreach (var line in document.DocumentLines)
        {
            if (line.DocumentLineAllocations.Count == 0)
            {
                line.DocumentLineAllocations.Add(new DocumentLineAllocation());
            }
            line.DocumentLineAllocations[0].Lot ??= new Lot();
        }
        _loadedLotCodes = document.DocumentLines.Select(l => l.DocumentLineAllocations[0].Lot!)
            .Where(l => l.Id != null).DistinctBy(l => l.Id).ToDictionary(l => l.Id!.Value, l => l.Code);

        var documentModel = new DocumentModel(document);
        var isClosed = document.DocumentStatusId != DocumentStatus.OpenId;

        // As in the other document editors: a lease that is not this editor's own locks the document.
        var existingLease = await _documentLeaseStore.FindByDocumentIdAsync(documentId);
        if (existingLease != null && _documentLease?.SessionId != existingLease.SessionId)
        {
            documentModel.IsLocked = true;
        }
        else if (!isClosed)
        {
            // The lease lasts 30 seconds and is renewed every 15, and again on every reconnect.
            _documentLease = await _documentLeaseStore.AcquireAsync(documentId, _terminal.Id!.Value, TimeSpan.FromSeconds(30));
            // Null when another terminal took it in the meantime.
            documentModel.IsLocked = _documentLease == null;
            _apiClient.Connected -= RenewDocumentLease;
            _apiClient.Connected += RenewDocumentLease;
            _timer ??= new Timer(static s => _ = ((DocumentRMDetailViewModel)s!).RenewDocumentLease(), this, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }
        else
        {
            // A finished receipt needs no lease any more.
            await ReleaseDocumentLeaseAsync();
        }

        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            Supplier = document.Supplier;
            DocumentModel = documentModel;
            DocumentModel.DestinationLocation = DestinationLocations.FirstOrDefault(l => l.Id == document.DestinationLocationId)
                ?? document.DestinationLocation;
            IsClosed = isClosed;
        });
    }

    /// <summary>Skipped while disconnected; the Connected event calls it again when the connection returns.</summary>
    private async Task RenewDocumentLease()
    {
        if (_apiClient.IsConnected && _documentLease != null)
        {
            _documentLease = await _documentLeaseStore.RenewAsync(_documentLease, TimeSpan.FromSeconds(30))
                ?? await _documentLeaseStore.AcquireAsync(_documentLease.DocumentId, _terminal.Id!.Value, TimeSpan.FromSeconds(30));
        }
    }

    private async Task ReleaseDocumentLeaseAsync()
    {
        _timer?.Dispose();
        _timer = null;
        _apiClient.Connected -= RenewDocumentLease;

        if (_documentLease != null)
        {
            await _documentLeaseStore.ReleaseAsync(_documentLease);
            _documentLease = null;
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await ReleaseDocumentLeaseAsync();
        await base.DisposeAsyncCore();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void SupplierSearch()
    {
        var dialog = new SupplierSearchDialog(new SupplierFilter { IsActive = true });
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            Supplier = dialog.Result;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void AddLine()
    {
        var dialog = new ProductSearchDialog();
        if (dialog.ShowDialog() != true || dialog.Result == null)
        {
            return;
        }

        var line = new DocumentLineModel(new DocumentLine
        {
            LineNumber = DocumentModel.DocumentLines.Count + 1,
            Quantity = 1,
            DocumentLineAllocations = [new DocumentLineAllocation { Lot = new Lot() }],
        });
        line.Product = new ProductModel(dialog.Result);
        line.SelectedUomOption = line.UomOptions.FirstOrDefault();
        DocumentModel.DocumentLines.Add(line);
        SelectedLine = line;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    private void RemoveLine()
    {
        DocumentModel.DocumentLines.Remove(SelectedLine!);
        var lineNumber = 1;
        foreach (var line in DocumentModel.DocumentLines)
        {
            line.LineNumber = lineNumber++;
        }
    }

    private bool CanRemoveLine() => !IsViewMode && SelectedLine != null;

    private async Task<Guid?> SaveAsync(Guid statusId)
    {
        if (Supplier == null || DocumentModel.DestinationLocation == null)
        {
            _messageDialogService.ShowError(Supplier == null ? "Fornecedor inválido ou vazio" : "Local de Destino inválido ou vazio", "Erro Validação");
            return null;
        }

        // Each line's single allocation receives the line's product, quantity and unit into the destination.
        foreach (var line in DocumentModel.DocumentLines)
        {
            var allocation = line.DocumentLineAllocations[0];
            allocation.Product = line.Product;
            allocation.Quantity = line.Quantity;
            allocation.SelectedUomOption = line.SelectedUomOption;
            allocation.DestinationLocation = DocumentModel.DestinationLocation;
        }

        // The status, supplier and lots are set on a clone, so a failed save leaves the screen as it was.
        var clone = DocumentModel.GetEntity().GetClone();
        clone.DocumentStatus = _documentStatuses.First(s => s.Id == statusId);
        clone.DocumentStatusId = statusId;
        (clone.Supplier, clone.SupplierId) = (Supplier, Supplier.Id);
        foreach (var allocation in clone.DocumentLines.SelectMany(l => l.DocumentLineAllocations))
        {
            var lot = allocation.Lot;
            if (string.IsNullOrWhiteSpace(lot?.Code))
            {
                (allocation.Lot, allocation.LotId) = (null, null);
            }
            else if (lot.Id == null || _loadedLotCodes.GetValueOrDefault(lot.Id.Value) != lot.Code)
            {
                allocation.Lot = new Lot { Code = lot.Code.Trim(), ProductId = allocation.ProductId, SeriesId = clone.SeriesId };
            }
        }

        var validResult = _documentValidator.Validate(clone);
        if (!validResult.IsValid)
        {
            _messageDialogService.ShowError(validResult.Reason, "Erro Validação");
            return null;
        }

        IsBusy = true;
        try
        {
            return await _documentService.SaveDocumentAsync(clone);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error saving document");
            _messageDialogService.ShowError("Erro: " + exception.Message, "Erro");
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task Save()
    {
        var message = DocumentModel.Id == null ? "Documento Criado!" : "Documento Atualizado!";
        var documentId = await SaveAsync(DocumentStatus.OpenId);
        if (documentId == null)
        {
            return;
        }

        // The reload picks up the number and barcode, and takes the lease on a new receipt.
        await LoadDocumentAsync(documentId.Value);
        _toastManager.Show(message, "Successo", "WindowArea");
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task SaveAndFinish()
    {
        var documentId = await SaveAsync(DocumentStatus.FinishedId);
        if (documentId == null)
        {
            return;
        }

        await LoadDocumentAsync(documentId.Value);
        _toastManager.Show("Documento Finalizado!", "Successo", "WindowArea");
    }

    private bool CanEdit() => !IsViewMode;

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke();
    }
}
