namespace Shared.Events.Interfaces;

/// <summary>
/// In-process hub for entity events: the client runtime publishes what the server reports, and view
/// models register handlers for the event types they care about.
/// </summary>
public interface IEntityEventStore
{
    /// <summary>
    /// Registers a handler for events of exactly <typeparamref name="TEvent"/>. Disposing the returned
    /// registration removes the handler.
    /// </summary>
    IDisposable RegisterHandler<TEvent>(Action<TEvent> handler);

    /// <summary>
    /// Registers an asynchronous handler for events of exactly <typeparamref name="TEvent"/>. The
    /// publisher starts it and does not wait for it. Disposing the returned registration removes it.
    /// </summary>
    IDisposable RegisterHandler<TEvent>(Func<TEvent, Task> handler);

    /// <summary>
    /// Hands the event to every handler registered for its runtime type.
    /// </summary>
    void Publish(object evt);
}
