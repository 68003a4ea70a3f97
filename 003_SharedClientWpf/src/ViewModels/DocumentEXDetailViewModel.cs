using System.Collections.ObjectModel;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.Validators;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The shipment (EX) editor behind DocumentEXDetailDialog. A null documentId starts a new shipment: blank, or with
/// fromDocumentId from a customer order (EC), taking its customer and what is still to deliver of each order line,
/// each new line pointing at its order line. An open shipment is edited while this terminal holds its lease; one
/// leased elsewhere or no longer open is only shown. The server numbers a new shipment when it is saved, and a
/// finished one takes its quantities out of the stock of its origin.
/// </summary>
public partial class DocumentEXDetailViewModel : ViewModelBase
{
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromSeconds(30);

    private readonly IApiClient _apiClient;
    private readonly IDocumentLeaseStore _documentLeaseStore;
    private readonly IDocumentService _documentService;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly ILocationService _locationService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly ISeriesService _seriesService;
    private readonly SessionManager _sessionManager;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly DocumentValidator _documentValidator = new();

    private readonly Guid? _documentId;
    private readonly Guid? _fromDocumentId;
    private DocumentType? _exDocumentType;
    private List<DocumentStatus> _documentStatuses = [];
    private Terminal _terminal = null!;
    private DocumentLease? _documentLease;
    private Timer? _timer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentTitle))]
    [NotifyPropertyChangedFor(nameof(IsViewMode))]
    [NotifyPropertyChangedFor(nameof(IsEditMode))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveAndFinishCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddLineCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    [NotifyCanExecuteChangedFor(nameof(CustomerSearchCommand))]
    private DocumentModel _documentModel = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private DocumentLineModel? _selectedLine;

    [ObservableProperty]
    private string _leasedBy = string.Empty;

    /// <summary>The stock locations of the terminal's building that a shipment can leave from.</summary>
    public ObservableCollection<Location> OriginLocations { get; } = [];

    public string DocumentTitle => DocumentModel.Id == null
        ? "Criar " + _exDocumentType?.Description
        : _exDocumentType?.Description + " " + DocumentModel.Barcode;

    /// <summary>Read-only while another terminal holds the lease or once the shipment is no longer open.</summary>
    public bool IsViewMode => DocumentModel.IsLocked || (DocumentModel.DocumentStatusId != null && DocumentModel.DocumentStatusId != DocumentStatus.OpenId);

    public bool IsEditMode => !IsViewMode;

    public event Action? RequestClose;

    public DocumentEXDetailViewModel(Guid? documentId, Guid? fromDocumentId)
    {
        _apiClient = ServiceLocator.GetRequiredService<IApiClient>();
        _documentLeaseStore = ServiceLocator.GetRequiredService<IDocumentLeaseStore>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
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
            _exDocumentType = (await _documentTypeService.GetAllAsync(null, null, null, false)).First(t => t.Code == "EX");
            _documentStatuses = await _documentStatusService.GetAllAsync();
            _terminal = (await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value))!;
            var location = (await _locationService.FindByIdAsync(_terminal.LocationId!.Value))!;
            var locations = await _locationService.GetAllAsync(null, new LocationFilter { HasStock = true, ParentId = location.ParentId ?? location.Id });
            _uiThreadHelper.RunOnUIThread(() =>
            {
                foreach (var l in locations)
                {
                    OriginLocations.Add(l);
                }
            });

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
            _messageDialogService.ShowError(error.Message, "Erro interno");
            RequestClose?.Invoke();
        }
    }

    private async Task PrepareNewDocumentAsync()
    {
        var model = new DocumentModel
        {
            Date = DateTime.Today,
            DocumentType = _exDocumentType,
            DocumentStatus = _documentStatuses.First(s => s.Id == DocumentStatus.OpenId),
            Series = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value),
            OriginLocation = OriginLocations.FirstOrDefault(l => l.Id == _terminal.FinishedProductLocationId) ?? OriginLocations.FirstOrDefault(),
        };

        if (_fromDocumentId != null)
        {
            var order = await _documentService.FindByIdAsync(_fromDocumentId.Value, DocumentUtil.DocumentECIncludes)
                ?? throw new Exception("Encomenda não encontrada");
            var delivered = await _documentService.GetFulfilledQuantitiesAsync([order.Id!.Value]);
            model.Customer = order.Customer;
            // Only what is still to deliver of each order line is taken; fully delivered lines are left out.
            foreach (var line in order.DocumentLines.OrderBy(l => l.LineNumber))
            {
                var left = line.Quantity - delivered.GetValueOrDefault(line.Id!.Value);
                if (left <= 0)
                {
                    continue;
                }

                model.DocumentLines.Add(new DocumentLineModel(new DocumentLine
                {
                    LineNumber = model.DocumentLines.Count + 1,
                    DocumentLineType = DocumentLineType.Issue,
                    Product = line.Product,
                    ProductPackaging = line.ProductPackaging,
                    UOM = line.UOM,
                    MainUOMId = line.MainUOMId,
                    UOMToMainNumerator = line.UOMToMainNumerator,
                    UOMToMainDenominator = line.UOMToMainDenominator,
                    Quantity = left,
                    OrderedQuantity = left,
                    OriginDocumentId = order.Id,
                    OriginDocumentLineId = line.Id,
                }));
            }
        }

        _uiThreadHelper.RunOnUIThread(() => DocumentModel = model);
    }

    /// <summary>
    /// Loads the shipment. An open one is leased on its first load (renewed every 15 seconds until the dialog
    /// closes) unless another session holds it, which leaves it read-only.
    /// </summary>
    public async Task LoadDocumentAsync(Guid documentId)
    {
        var document = await _documentService.FindByIdAsync(documentId, DocumentUtil.DocumentEXIncludes)
            ?? throw new Exception("Documento não encontrado");
        document.OriginLocation = OriginLocations.FirstOrDefault(l => l.Id == document.OriginLocationId) ?? document.OriginLocation;
        var model = new DocumentModel(document);

        if (model.DocumentStatusId == DocumentStatus.OpenId && _documentLease == null)
        {
            var existingLease = await _documentLeaseStore.FindByDocumentIdAsync(documentId);
            if (existingLease != null)
            {
                model.IsLocked = true;
                var holder = existingLease.TerminalId is Guid terminalId ? await _terminalService.FindByIdAsync(terminalId) : null;
                LeasedBy = holder?.Name ?? "Desconhecido";
            }
            else
            {
                _documentLease = await _documentLeaseStore.AcquireAsync(documentId, _terminal.Id!.Value, LeaseDuration);
                _timer = new Timer(static s => _ = ((DocumentEXDetailViewModel)s!).RenewDocumentLease(), this, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
            }
        }

        _uiThreadHelper.RunOnUIThread(() => DocumentModel = model);
    }

    private async Task RenewDocumentLease()
    {
        if (_apiClient.IsConnected && _documentLease != null)
        {
            _documentLease = await _documentLeaseStore.RenewAsync(_documentLease, LeaseDuration)
                ?? await _documentLeaseStore.AcquireAsync(_documentLease.DocumentId, _terminal.Id!.Value, LeaseDuration);
        }
    }

    private bool CanEdit() => IsEditMode;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void CustomerSearch()
    {
        var dialog = new CustomerSearchDialog(new CustomerFilter { IsActive = true });
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            DocumentModel.Customer = dialog.Result;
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

        var line = new DocumentLineModel(new DocumentLine { LineNumber = DocumentModel.DocumentLines.Count + 1, DocumentLineType = DocumentLineType.Issue, Quantity = 1 })
        {
            Product = new ProductModel(dialog.Result),
        };
        line.SelectedUomOption = line.UomOptions.FirstOrDefault();
        DocumentModel.DocumentLines.Add(line);
        SelectedLine = line;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    private void RemoveLine()
    {
        DocumentModel.DocumentLines.Remove(SelectedLine!);
        foreach (var line in DocumentModel.DocumentLines)
        {
            line.LineNumber = DocumentModel.DocumentLines.IndexOf(line) + 1;
        }
    }

    private bool CanRemoveLine() => IsEditMode && SelectedLine != null;

    /// <summary>Saves a copy with the given status, so a refused save leaves the screen as it was.</summary>
    private async Task<Guid?> SaveAsync(Guid documentStatusId)
    {
        var document = DocumentModel.GetEntity().GetClone();
        document.DocumentStatus = _documentStatuses.First(s => s.Id == documentStatusId);
        document.DocumentStatusId = documentStatusId;

        var validation = _documentValidator.Validate(document);
        if (!validation.IsValid)
        {
            _messageDialogService.ShowError(validation.Reason, "Erro Validação");
            return null;
        }

        IsBusy = true;
        try
        {
            return await _documentService.SaveDocumentAsync(document);
        }
        catch (Exception exception)
        {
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

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke();
    }

    /// <summary>The lease is released at once, so other terminals need not wait for it to expire.</summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        _timer?.Dispose();
        if (_documentLease != null)
        {
            await _documentLeaseStore.ReleaseAsync(_documentLease);
        }

        await base.DisposeAsyncCore();
    }
}
