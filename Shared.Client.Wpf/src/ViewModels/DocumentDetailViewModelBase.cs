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
using Shared.Common.Validators;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// What the document editors share. A null documentId starts a new document: blank, or from fromDocumentId, taking
/// what is still to fulfil of each of its lines, each new line pointing at its origin line. An open document is
/// edited while this terminal holds its lease; one leased elsewhere or no longer open is only shown. The server
/// numbers a new document when it is saved.
/// </summary>
public abstract partial class DocumentDetailViewModelBase : ViewModelBase
{
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromSeconds(30);

    private readonly IApiClient _apiClient;
    private readonly IDocumentLeaseStore _documentLeaseStore;
    private readonly IDocumentService _documentService;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly IDocumentTypeService _documentTypeService;
    private readonly ILocationService _locationService;
    private readonly ILogger _logger;
    protected readonly IMessageDialogService _messageDialogService;
    private readonly ISeriesService _seriesService;
    private readonly SessionManager _sessionManager;
    private readonly ITerminalService _terminalService;
    private readonly IToastManager _toastManager;
    private readonly DocumentValidator _documentValidator = new();

    private readonly Guid? _documentId;
    private readonly Guid? _fromDocumentId;
    private readonly string _documentTypeCode;
    private readonly string[] _includes;
    private readonly string[] _fromIncludes;
    private DocumentType? _documentType;
    private List<DocumentStatus> _documentStatuses = [];
    protected Terminal _terminal = null!;
    private DocumentLease? _documentLease;
    private Timer? _timer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentTitle), nameof(IsViewMode), nameof(IsEditMode))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAndFinishCommand), nameof(AddLineCommand), nameof(RemoveLineCommand))]
    private DocumentModel _documentModel = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private DocumentLineModel? _selectedLine;

    [ObservableProperty]
    private string _leasedBy = string.Empty;

    /// <summary>The stock locations of the terminal's building (its location's parent, or the location itself).</summary>
    protected ObservableCollection<Location> Locations { get; } = [];

    public string DocumentTitle => DocumentModel.Id == null
        ? "Criar " + _documentType?.Description
        : _documentType?.Description + " " + DocumentModel.Barcode;

    /// <summary>Read-only while another terminal holds the lease or once the document is no longer open.</summary>
    public bool IsViewMode => DocumentModel.IsLocked || DocumentModel.DocumentStatusId != DocumentStatus.OpenId;

    public bool IsEditMode => !IsViewMode;

    public event Action? RequestClose;

    /// <summary>The counterpart (customer, supplier) search, enabled with the other edit commands.</summary>
    protected abstract IRelayCommand CounterpartSearchCommand { get; }

    protected DocumentDetailViewModelBase(Guid? documentId, Guid? fromDocumentId, string documentTypeCode, string[] includes, string[] fromIncludes)
    {
        _apiClient = ServiceLocator.GetRequiredService<IApiClient>();
        _documentLeaseStore = ServiceLocator.GetRequiredService<IDocumentLeaseStore>();
        _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
        _documentStatusService = ServiceLocator.GetRequiredService<IDocumentStatusService>();
        _documentTypeService = ServiceLocator.GetRequiredService<IDocumentTypeService>();
        _locationService = ServiceLocator.GetRequiredService<ILocationService>();
        _logger = ServiceLocator.GetRequiredService<ILoggerFactory>().CreateLogger(GetType());
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _seriesService = ServiceLocator.GetRequiredService<ISeriesService>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        _documentId = documentId;
        _fromDocumentId = fromDocumentId;
        _documentTypeCode = documentTypeCode;
        _includes = includes;
        _fromIncludes = fromIncludes;
    }

    /// <summary>Sets up a new document: its location, and its counterpart from the origin document when there is one.</summary>
    protected abstract void Prepare(DocumentModel model, Document? from);

    /// <summary>The new line for an origin line with <paramref name="left"/> still to fulfil, or null to leave it out.</summary>
    protected abstract DocumentLine? LineFrom(DocumentLine fromLine, decimal left);

    /// <summary>A blank line of this document type.</summary>
    protected abstract DocumentLine NewLine();

    /// <summary>Adjusts a loaded document before it is wrapped for the screen.</summary>
    protected abstract void OnLoad(Document document);

    protected override async Task InitializeAsync()
    {
        try
        {
            _documentType = (await _documentTypeService.GetAllAsync()).First(t => t.Code == _documentTypeCode);
            _documentStatuses = await _documentStatusService.GetAllAsync();
            _terminal = (await _terminalService.FindByIdAsync(_sessionManager.TerminalId!.Value))!;
            var location = (await _locationService.FindByIdAsync(_terminal.LocationId!.Value))!;
            var locations = await _locationService.GetAllAsync(null, new LocationFilter { HasStock = true, ParentId = location.ParentId ?? location.Id });
            _uiThreadHelper.RunOnUIThread(() =>
            {
                foreach (var l in locations)
                {
                    Locations.Add(l);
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
            _logger.LogError(error, "InitializeAsync");
            _messageDialogService.ShowError(error.Message, "Erro interno");
            // Any failure during loading closes the screen instead of leaving it half-initialised.
            RequestClose?.Invoke();
        }
    }

    private async Task PrepareNewDocumentAsync()
    {
        var model = new DocumentModel
        {
            Date = DateTime.Today,
            DocumentType = _documentType,
            DocumentStatus = _documentStatuses.First(s => s.Id == DocumentStatus.OpenId),
            Series = await _seriesService.FindByIdAsync(_terminal.SeriesId!.Value),
        };

        var from = _fromDocumentId == null ? null
            : await _documentService.FindByIdAsync(_fromDocumentId.Value, _fromIncludes) ?? throw new Exception("Documento não encontrado");
        Prepare(model, from);
        if (from != null)
        {
            var fulfilled = await _documentService.GetFulfilledQuantitiesAsync([from.Id!.Value]);
            foreach (var fromLine in from.DocumentLines.OrderBy(l => l.LineNumber))
            {
                var line = LineFrom(fromLine, fromLine.Quantity - fulfilled.GetValueOrDefault(fromLine.Id!.Value));
                if (line == null)
                {
                    continue;
                }

                line.LineNumber = model.DocumentLines.Count + 1;
                line.Product = fromLine.Product;
                line.UOM = fromLine.UOM;
                line.MainUOMId = fromLine.MainUOMId;
                line.UOMToMainNumerator = fromLine.UOMToMainNumerator;
                line.UOMToMainDenominator = fromLine.UOMToMainDenominator;
                line.OriginDocumentId = from.Id;
                line.OriginDocumentLineId = fromLine.Id;
                model.DocumentLines.Add(new DocumentLineModel(line));
            }
        }

        _uiThreadHelper.RunOnUIThread(() => DocumentModel = model);
    }

    /// <summary>
    /// Loads the document. An open one is leased (30 seconds, renewed every 15 and on every reconnect) unless
    /// another session holds it, which leaves it read-only; a finished one gives the lease up.
    /// </summary>
    public async Task LoadDocumentAsync(Guid documentId)
    {
        var document = await _documentService.FindByIdAsync(documentId, _includes)
            ?? throw new Exception("Documento não encontrado");
        OnLoad(document);
        var model = new DocumentModel(document);

        var existingLease = await _documentLeaseStore.FindByDocumentIdAsync(documentId);
        if (existingLease != null && _documentLease?.SessionId != existingLease.SessionId)
        {
            model.IsLocked = true;
            var holder = existingLease.TerminalId is Guid terminalId ? await _terminalService.FindByIdAsync(terminalId) : null;
            LeasedBy = holder?.Name ?? "Desconhecido";
        }
        else if (model.DocumentStatusId == DocumentStatus.OpenId)
        {
            _documentLease = await _documentLeaseStore.AcquireAsync(documentId, _terminal.Id!.Value, LeaseDuration);
            // Null when another terminal took it in the meantime.
            model.IsLocked = _documentLease == null;
            _apiClient.Connected -= RenewDocumentLease;
            _apiClient.Connected += RenewDocumentLease;
            _timer ??= new Timer(static s => _ = ((DocumentDetailViewModelBase)s!).RenewDocumentLease(), this, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }
        else
        {
            await ReleaseDocumentLeaseAsync();
        }

        _uiThreadHelper.RunOnUIThread(() => DocumentModel = model);
    }

    /// <summary>Skipped while disconnected; the Connected event calls it again when the connection returns.</summary>
    private async Task RenewDocumentLease()
    {
        if (_apiClient.IsConnected && _documentLease != null)
        {
            _documentLease = await _documentLeaseStore.RenewAsync(_documentLease, LeaseDuration)
                ?? await _documentLeaseStore.AcquireAsync(_documentLease.DocumentId, _terminal.Id!.Value, LeaseDuration);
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

    /// <summary>The lease is released at once, so other terminals need not wait for it to expire.</summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        await ReleaseDocumentLeaseAsync();
        await base.DisposeAsyncCore();
    }

    partial void OnDocumentModelChanged(DocumentModel value) => CounterpartSearchCommand.NotifyCanExecuteChanged();

    protected bool CanEdit() => IsEditMode;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void AddLine()
    {
        var dialog = new ProductSearchDialog();
        if (dialog.ShowDialog() != true || dialog.Result == null)
        {
            return;
        }

        var entity = NewLine();
        entity.LineNumber = DocumentModel.DocumentLines.Count + 1;
        entity.Quantity = 1;
        var line = new DocumentLineModel(entity) { Product = new ProductModel(dialog.Result) };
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

    private bool CanRemoveLine() => IsEditMode && SelectedLine != null;

    /// <summary>A copy of the document to save, or null (the reason shown) when it cannot be saved.</summary>
    protected virtual Document? GetDocumentToSave() => DocumentModel.GetEntity().GetClone();

    /// <summary>Saves a copy with the given status, so a refused save leaves the screen as it was.</summary>
    private async Task<Guid?> SaveAsync(Guid documentStatusId)
    {
        var document = GetDocumentToSave();
        if (document == null)
        {
            return null;
        }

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
            _logger.LogError(exception, "Error saving document");
            _messageDialogService.ShowError("Erro: " + exception.Message, "Erro");
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves as open; the reload picks up the number and barcode, and takes the lease on a new document.</summary>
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
}
