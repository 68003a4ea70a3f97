/*
 * Hosts a terminal's screens and swaps the screen view that is shown. On construction it resolves
 * its services, watches the API connection for the status bar, and loads the session's terminal
 * and then that terminal's template screens. Choosing a screen builds its view once, caches it by
 * screen code and shows it. Text from the terminal interface goes to the shown view's data
 * context. A template change event or closing the settings dialog reloads the screens and keeps
 * the previous choice where its code still exists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Interfaces;
using Shared.Wpf.Managers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Shared.Client.Wpf.ViewModels;

public partial class TerminalViewModel : ObservableObject
{
    private readonly IEntityEventStore _entityEventStore;
    /// <summary>
    /// View cache keyed by screen code, so switching back to a screen reuses its view and that
    /// view's state instead of building a new one.
    /// </summary>
    private readonly Dictionary<string, UserControl> _terminalScreenViews = new Dictionary<string, UserControl>();
    private readonly ILogger<TerminalViewModel> _logger;
    private readonly IMessageDialogService _messageDialogService;
    private readonly TerminalInterfaceManager _terminalInterfaceManager;
    private readonly ITerminalService _terminalService;
    private readonly ITerminalScreenService _terminalScreenService;
    private readonly ITerminalTemplateService _terminalTemplateService;
    private readonly SessionManager _sessionManager;
    private readonly IUIThreadHelper _uiThreadHelper;
    private Terminal _terminal;
    private readonly IApiClient _apiClient;
    [ObservableProperty] private ObservableCollection<TerminalScreen> terminalScreens = new();
    [ObservableProperty] private TerminalScreen selectedTerminalScreen;
    [ObservableProperty] private UserControl currentView;
    [ObservableProperty] private bool hasOfflineSupport;
    /// <summary>
    /// Stays collapsed unless the session has offline support; the constructor shows it in that
    /// case.
    /// </summary>
    [ObservableProperty] private Visibility connectionStatusBarVisibility = Visibility.Collapsed;
    [ObservableProperty] private string connectionStatusLabel = "Sem ligação";
    [ObservableProperty] private string connectionStatusColor = "#99FF0000";
    public event EventHandler? RequestClose;
    public TerminalViewModel()
    {
        _apiClient = ServiceLocator.GetRequiredService<IApiClient>();
        _entityEventStore = ServiceLocator.GetRequiredService<IEntityEventStore>();
        _logger = ServiceLocator.GetRequiredService<ILogger<TerminalViewModel>>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _terminalInterfaceManager = ServiceLocator.GetRequiredService<TerminalInterfaceManager>();
        _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
        _terminalScreenService = ServiceLocator.GetRequiredService<ITerminalScreenService>();
        _terminalTemplateService = ServiceLocator.GetRequiredService<ITerminalTemplateService>();
        _sessionManager = ServiceLocator.GetRequiredService<SessionManager>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        // Connection events only update the label and colour strings; the first status is set
        // straight from IsConnected below.
        _apiClient.Connected += async () => { await RefreshConnectionStatus(true); };
        _apiClient.Disconnected += async () => { await RefreshConnectionStatus(false); };
        RefreshConnectionStatus(_apiClient.IsConnected);
        if (_sessionManager.HasOfflineSupport)
        {
            ConnectionStatusBarVisibility = Visibility.Visible;
        }
        // Reloads screens only when the changed template is the one the loaded terminal uses;
        // events for other templates, or before a terminal is loaded, are ignored.
        _entityEventStore.RegisterHandler<EntityChangedEvent<TerminalTemplate, Guid>>(async evt =>
        {
            if (_terminal?.TerminalTemplateId == null || _terminal.TerminalTemplateId != evt.EntityId) return;
            await RefreshTerminalScreens();
        });
        // Replaces any previous input callback on the shared manager with this view model's
        // forwarder.
        _terminalInterfaceManager.InputReceivedAsync = _terminalInterfaceManager_InputReceivedAsync;
        InitializeAsync();
    }
    /// <summary>
    /// Forwards text only when a screen is selected, a view has been built for its code, and the
    /// shown view's DataContext implements ITextInputHandler; otherwise the input is dropped.
    /// </summary>
    private async Task _terminalInterfaceManager_InputReceivedAsync(string text)
    {
        if (SelectedTerminalScreen == null) return;
        if (_terminalScreenViews.GetValueOrDefault(SelectedTerminalScreen.Code) == null) return;
        if (CurrentView?.DataContext is not ITextInputHandler handler) return;
        await handler.HandleTextInputAsync(text);
    }
    private async Task RefreshConnectionStatus(bool isConnected)
    {
        if (isConnected)
        {
            ConnectionStatusLabel = "Ligado ao servidor";
            // ARGB strings with alpha 0x99: semi-transparent green here, semi-transparent red when
            // disconnected.
            ConnectionStatusColor = "#9900FF00";
        }
        else
        {
            ConnectionStatusLabel = "Sem ligação";
            ConnectionStatusColor = "#99FF0000";
        }
        await Task.CompletedTask;
    }
    /// <summary>
    /// The terminal must load before the screens, since the screens come from its template; any
    /// failure is shown and the host is asked to close.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            await RefreshTerminal();
            await RefreshTerminalScreens();
        }
        catch (Exception ex)
        {
            _messageDialogService.Show(ex.Message, "Error - TerminalViewModel.InitializeAsync", MessageDialogButton.OK, MessageDialogIcon.Error);
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
    private async Task RefreshTerminal()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            // If the session has no terminal id, Value throws and InitializeAsync reports the
            // error and raises RequestClose.
            _terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value);
        });
    }
    private async Task RefreshTerminalScreens()
    {
        try
        {
            // The code is read before the list is cleared so the same screen can be selected again
            // after the reload.
            string? selectedTerminalScreenCode = SelectedTerminalScreen?.Code;
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                TerminalScreens.Clear();
            });
            // With no template, or a template with no screens, the method returns here and the
            // list stays empty.
            if (!_terminal.TerminalTemplateId.HasValue) return;
            TerminalTemplate? terminalTemplate = await _terminalTemplateService.FindByIdAsync(_terminal.TerminalTemplateId.Value, ["TerminalTemplateScreens", "TerminalTemplateScreens.TerminalScreen"]);
            if (terminalTemplate == null || terminalTemplate.TerminalTemplateScreens == null || terminalTemplate.TerminalTemplateScreens.Count == 0) return;
            // Drops entries without a screen, sorts by SortOrder, then keeps active screens; e.g.
            // orders 2 (A, active), 1 (B, inactive), 3 (no screen) give [A].
            var terminalScreens = terminalTemplate.TerminalTemplateScreens.Where(ts => ts.TerminalScreen != null).OrderBy(ts => ts.SortOrder).Select(ts => ts.TerminalScreen).Where(ts => ts.IsActive).ToList();
            await _uiThreadHelper.RunOnUIThreadAsync(async () =>
            {
                foreach (var terminalScreen in terminalScreens)
                {
                    TerminalScreens.Add(terminalScreen);
                }
                SelectedTerminalScreen = !string.IsNullOrWhiteSpace(selectedTerminalScreenCode)
                    ? TerminalScreens.FirstOrDefault(ts => ts.Code == selectedTerminalScreenCode)
                    : null;
                // Falls back to the first screen when the old code is gone or nothing was
                // selected; an empty list leaves null, which clears CurrentView.
                if (SelectedTerminalScreen == null) SelectedTerminalScreen = TerminalScreens.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            // Errors are logged and shown, but the host is not asked to close, unlike a failure
            // during initialization.
            _logger.LogError(ex, ex.Message);
            _messageDialogService.Show(ex.Message, "", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }
    private UserControl GetOrCreateView(TerminalScreen terminalScreen)
    {
        if (!_terminalScreenViews.ContainsKey(terminalScreen.Code))
        {
            // Unknown codes throw; the catch in OnSelectedTerminalScreenChanged shows the message
            // and CurrentView keeps its previous value.
            UserControl view = GetView(terminalScreen.Code) ?? throw new Exception($"Não foi possivel construir ecra: {terminalScreen.Name}");
            _terminalScreenViews.Add(terminalScreen.Code, view);
        }
        return _terminalScreenViews[terminalScreen.Code];
    }
    /// <summary>
    /// Maps a screen code to a new view instance; only the production view gets its view model from
    /// the service locator, and unmapped codes return null.
    /// </summary>
    private static UserControl? GetView(string code)
    {
        return code switch
        {
            "eggEntry" => new Views.StockEntryView(),
            "eggTransport" => new Views.EggTransportView(),
            "transportReceipt" => new Views.TransportReceiptView(),
            "supplierReceipt" => new Views.SupplierReceiptView(),
            "eggsReceipt" => new Views.EggReceiptView(),
            "internalMovement" => new Views.InternalMovementView(),
            "shipping" => new Views.ShippingView(),
            "production" => new Views.ProductionRunView(ServiceLocator.GetRequiredService<ProductionRunViewModel>()),
            "productionConfirmation" => new Views.ProductionConfirmationView(),
            "packingMaterialTransport" => new Views.PackingMaterialTransportView(),
            "productionReplenishments" => new Views.ProductionReplenishmentsView(),
            "productionByproducts" => new Views.ProductionByproductsView(),
            "logisticsAdjustment" => new Views.LogisticsAdjustmentView(),
            "packagingConversion" => new Views.PackagingConversionView(),
            _ => null,
        };
    }

    [RelayCommand]
    private async Task ShowSettings()
    {
        // ShowDialog blocks until the dialog closes, so the reload below sees the saved settings;
        // a terminal with an Id must already be loaded.
        new TerminalConfigurationDialog(new TerminalConfigurationViewModel(_terminal!.Id!.Value)).ShowDialog();
        // The settings may have changed the template: reload the terminal and its screens.
        await RefreshTerminal();
        await RefreshTerminalScreens();
    }

    [RelayCommand]
    private async Task Quit()
    {
        // Closing is left to whoever handles RequestClose; this view model only signals it.
        RequestClose?.Invoke(this, EventArgs.Empty);
        await Task.CompletedTask;
    }

    partial void OnSelectedTerminalScreenChanged(TerminalScreen? oldValue, TerminalScreen? newValue)
    {
        try
        {
            if (newValue == null)
            {
                CurrentView = null;
                return;
            }
            CurrentView = GetOrCreateView(newValue);
        }
        catch (Exception ex)
        {
            _messageDialogService.Show(ex.Message, "Error - TerminalViewModel.OnSelectedTerminalScreenChanged", MessageDialogButton.OK, MessageDialogIcon.Error);
        }
    }
}
