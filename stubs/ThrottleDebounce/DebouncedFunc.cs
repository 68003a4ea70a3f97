// Stand-in for the NuGet package "ThrottleDebounce", which is not served here.

namespace ThrottleDebounce;

/// <summary>
/// State of one debounced function: a timer restarted by each call.
/// </summary>
internal sealed class DebouncedFunc<TResult>
{
    private readonly Func<TResult> _func;
    private readonly TimeSpan _wait;
    private readonly bool _leading;
    private readonly bool _trailing;
    private readonly object _gate = new();
    private readonly Timer _timer;
    private bool _inBurst;
    private bool _trailingPending;
    private TResult? _lastResult;

    public DebouncedFunc(Func<TResult> func, TimeSpan wait, bool leading, bool trailing)
    {
        _func = func;
        _wait = wait;
        _leading = leading;
        _trailing = trailing;
        _timer = new Timer(_ => OnQuiet(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public TResult? Invoke()
    {
        bool runNow;
        lock (_gate)
        {
            runNow = _leading && !_inBurst;
            _inBurst = true;
            if (!runNow)
            {
                _trailingPending = _trailing;
            }
            _timer.Change(_wait, Timeout.InfiniteTimeSpan);
            if (!runNow)
            {
                return _lastResult;
            }
        }

        return Run();
    }

    private void OnQuiet()
    {
        bool runNow;
        lock (_gate)
        {
            _inBurst = false;
            runNow = _trailingPending;
            _trailingPending = false;
        }

        if (runNow)
        {
            Run();
        }
    }

    private TResult Run()
    {
        var result = _func();
        lock (_gate)
        {
            _lastResult = result;
        }
        return result;
    }
}
