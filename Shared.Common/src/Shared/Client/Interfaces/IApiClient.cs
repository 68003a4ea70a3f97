namespace Shared.Client.Interfaces;

/// <summary>
/// The client's connection to the backend hub.
/// </summary>
public interface IApiClient
{
    /// <summary>Raised each time the connection comes up (first start and every reconnect).</summary>
    event Func<Task>? Connected;

    /// <summary>Raised each time the connection goes down (reconnecting or closed).</summary>
    event Func<Task>? Disconnected;

    /// <summary>The live state of the connection.</summary>
    bool IsConnected { get; }

    /// <summary>Opens the connection.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Calls a hub method and returns its result.</summary>
    Task<T> InvokeAsync<T>(string methodName, object?[] args, CancellationToken cancellationToken = default);

    /// <summary>Calls a hub method that returns no result.</summary>
    Task InvokeAsync(string methodName, object?[] args, CancellationToken cancellationToken = default);
}
