// Stand-in for the NuGet package "ThrottleDebounce", which is not served here.

namespace ThrottleDebounce;

public static class Debouncer
{
    /// <summary>
    /// Wraps <paramref name="func"/> so that a burst of calls, each less than <paramref name="wait"/>
    /// after the one before, runs it at most once at the start of the burst (<paramref name="leading"/>)
    /// and once <paramref name="wait"/> after the last call (<paramref name="trailing"/>).
    /// </summary>
    public static RateLimitedFunc<TResult> Debounce<TResult>(Func<TResult> func, TimeSpan wait, bool leading = false, bool trailing = true)
    {
        return new DebouncedFunc<TResult>(func, wait, leading, trailing).Invoke;
    }
}
