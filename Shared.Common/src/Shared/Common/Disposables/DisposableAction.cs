namespace Shared.Common.Disposables;

/// <summary>
/// Runs the given action when disposed; only the first Dispose runs it.
/// </summary>
public sealed class DisposableAction(Action onDispose) : IDisposable
{
    private Action? _onDispose = onDispose;

    public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
}
