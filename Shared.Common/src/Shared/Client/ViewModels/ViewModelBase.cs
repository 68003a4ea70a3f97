using CommunityToolkit.Mvvm.ComponentModel;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.ViewModels;

/// <summary>
/// Base of the screen view models: set-up runs once on demand (<see cref="EnsureInitializedAsync"/>),
/// and disposal releases the registered subscriptions before the subclass's own clean-up.
/// </summary>
public abstract class ViewModelBase : ObservableObject, IAsyncInitializable, IAsyncDisposable
{
    protected readonly IUIThreadHelper _uiThreadHelper;

    private readonly object _gate = new();
    private readonly List<IDisposable> _registeredDisposables = new();
    private Task? _initializationTask;
    private bool _isDisposed;
    private bool _isBusy;

    protected ViewModelBase()
    {
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
    }

    /// <summary>True once <see cref="InitializeAsync"/> has completed.</summary>
    public bool IsInitialized { get; private set; }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// Runs <see cref="InitializeAsync"/> on the first call; every call returns that same task.
    /// </summary>
    public Task EnsureInitializedAsync()
    {
        lock (_gate)
        {
            return _initializationTask ??= RunInitializeAsync();
        }
    }

    /// <summary>The view model's set-up work.</summary>
    protected virtual Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps <paramref name="disposable"/> to be disposed with the view model, and returns it.
    /// </summary>
    protected IDisposable RegisterDisposable(IDisposable disposable)
    {
        lock (_gate)
        {
            _registeredDisposables.Add(disposable);
        }
        return disposable;
    }

    /// <summary>Disposes the registered disposables, then runs <see cref="DisposeAsyncCore"/>; once.</summary>
    public async ValueTask DisposeAsync()
    {
        IDisposable[] disposables;
        lock (_gate)
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            disposables = _registeredDisposables.ToArray();
            _registeredDisposables.Clear();
        }

        foreach (var disposable in disposables)
        {
            disposable.Dispose();
        }

        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    /// <summary>The subclass's own clean-up.</summary>
    protected virtual ValueTask DisposeAsyncCore()
    {
        return ValueTask.CompletedTask;
    }

    private async Task RunInitializeAsync()
    {
        await InitializeAsync();
        IsInitialized = true;
    }
}
