/*
 * Hosts the packaging conversion screen and binds its view model's initialization and disposal to
 * the window that contains it. The constructor resolves the view model and sets it as the
 * DataContext; design mode stops before that. When the control loads, it tracks its containing
 * window, subscribes to Closed, and initializes either immediately, if the window is loaded, or on
 * the window's Loaded event. A cached task makes initialization happen once. A flag makes disposal
 * on close happen once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.Views;

public partial class PackagingConversionView : UserControl
{
    /// <summary>
    /// Left null in design mode because the constructor returns early.
    /// </summary>
    private readonly PackagingConversionViewModel _viewModel;

    /// <summary>
    /// The window currently carrying this control's Loaded/Closed subscriptions; null before a
    /// successful load and after close.
    /// </summary>
    private Window? _ownerWindow;
    /// <summary>
    /// The first initialization task, reused for every later request, including one that faulted.
    /// </summary>
    private Task? _initializeTask;
    /// <summary>
    /// Marked before awaiting DisposeAsync, so repeated Closed events cannot dispose twice.
    /// </summary>
    private bool _disposeStarted;

    public PackagingConversionView()
    {
        InitializeComponent();

        // The designer gets an empty control without touching the service locator.
        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        _viewModel = ServiceLocator.GetRequiredService<PackagingConversionViewModel>();
        DataContext = _viewModel;

        Loaded += PackagingConversionView_Loaded;
    }

    private void PackagingConversionView_Loaded(object? sender, RoutedEventArgs e)
    {
        // No containing Window yields null; the method returns and waits for a later Loaded.
        var owner = Window.GetWindow(this);

        if (owner is null)
            return;

        // Repeated Loaded events under the same window change nothing and add no duplicate
        // handlers.
        if (ReferenceEquals(_ownerWindow, owner))
            return;

        // The control was moved to another window, so the old window's handlers are detached.
        if (_ownerWindow is not null)
        {
            _ownerWindow.Loaded -= OwnerWindow_Loaded;
            _ownerWindow.Closed -= OwnerWindow_Closed;
        }

        _ownerWindow = owner;
        owner.Closed += OwnerWindow_Closed;

        // An already loaded window will not raise Loaded again, so initialization is requested
        // directly.
        if (owner.IsLoaded)
        {
            _ = InitializeViewModelOnceAsync().ShowExceptions(ServiceLocator.GetRequiredService<IMessageDialogService>());
        }
        else
        {
            owner.Loaded += OwnerWindow_Loaded;
        }
    }

    /// <summary>
    /// Unsubscribes first so initialization is requested at most once per owner; exceptions are
    /// shown because async void would otherwise crash the dispatcher.
    /// </summary>
    private async void OwnerWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        if (_ownerWindow is not null)
            _ownerWindow.Loaded -= OwnerWindow_Loaded;

        try
        {
            await InitializeViewModelOnceAsync();
        }
        catch (Exception ex)
        {
            ServiceLocator.GetRequiredService<IMessageDialogService>().ShowError(ex.Message, "Erro");
        }
    }

    /// <summary>
    /// Clears subscriptions before disposing, so the closed window holds no handler on this
    /// control; _initializeTask stays set afterwards.
    /// </summary>
    private async void OwnerWindow_Closed(object? sender, EventArgs e)
    {
        if (_ownerWindow is not null)
        {
            _ownerWindow.Loaded -= OwnerWindow_Loaded;
            _ownerWindow.Closed -= OwnerWindow_Closed;
            _ownerWindow = null;
        }

        await DisposeViewModelOnceAsync();
    }

    private Task InitializeViewModelOnceAsync()
    {
        if (_initializeTask is not null)
            return _initializeTask;

        _initializeTask = InitializeViewModelCoreAsync();
        return _initializeTask;
    }

    /// <summary>
    /// Only IAsyncInitializable view models do any work; others complete at once.
    /// </summary>
    private async Task InitializeViewModelCoreAsync()
    {
        if (_viewModel is IAsyncInitializable initializable)
            await initializable.EnsureInitializedAsync();
    }

    private async Task DisposeViewModelOnceAsync()
    {
        if (_disposeStarted)
            return;

        _disposeStarted = true;

        // Non-IAsyncDisposable view models are left as they are.
        if (_viewModel is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync();
    }
}
