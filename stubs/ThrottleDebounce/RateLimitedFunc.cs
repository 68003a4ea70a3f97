// Stand-in for the NuGet package "ThrottleDebounce", which is not served here.

namespace ThrottleDebounce;

/// <summary>
/// A rate-limited wrapper of a function. Calling it returns the result of the most recent run of the
/// wrapped function, or default (null) when it has not run yet.
/// </summary>
public delegate TResult? RateLimitedFunc<TResult>();
