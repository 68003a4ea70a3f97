/*
 * Keeps a list of wrapped handlers per event type behind one lock and hands each published event
 * to the list for its exact runtime type. RegisterHandler wraps the typed delegate in an
 * Action<object> that casts back, and the returned Registration keeps that same wrapper so Remove
 * can find it by reference. Publish copies the list under the lock and runs the handlers outside
 * it, so a handler may register or dispose registrations mid-delivery without deadlock; such
 * changes apply from the next Publish. Async handlers are started, not awaited, and their faults
 * are only logged.
 */
using Microsoft.Extensions.Logging;
using Shared.Events.Interfaces;

namespace Shared.Events.Eventing;

/// <summary>
/// Thread-safe <see cref="IEntityEventStore"/>: handlers are kept per event type and called in
/// registration order on the publishing thread.
/// </summary>
public class EntityEventStore : IEntityEventStore
{
    private readonly object _gate = new();
    private readonly Dictionary<Type, List<Action<object>>> _handlers = new();
    private readonly ILogger<EntityEventStore>? _logger;

    public EntityEventStore(ILogger<EntityEventStore>? logger = null)
    {
        _logger = logger;
    }

    public IDisposable RegisterHandler<TEvent>(Action<TEvent> handler)
    {
        return Add(typeof(TEvent), evt => handler((TEvent)evt));
    }

    public IDisposable RegisterHandler<TEvent>(Func<TEvent, Task> handler)
    {
        return Add(typeof(TEvent), evt =>
        {
            var task = handler((TEvent)evt);
            // Not awaited: a slow handler must not hold up the others or the publisher.
            task.ContinueWith(
                t => _logger?.LogError(t.Exception, "Entity event handler for {EventType} failed", typeof(TEvent).Name),
                TaskContinuationOptions.OnlyOnFaulted);
        });
    }

    public void Publish(object evt)
    {
        Action<object>[] handlers;
        lock (_gate)
        {
            // Lookup uses the exact runtime type, so a handler registered for a base class or
            // interface receives no derived events; evt must not be null, since GetType would
            // throw.
            if (!_handlers.TryGetValue(evt.GetType(), out var list))
            {
                return;
            }
            handlers = list.ToArray();
        }

        foreach (var handler in handlers)
        {
            try
            {
                handler(evt);
            }
            catch (Exception exception)
            {
                // One failing handler must not keep the event from the others.
                _logger?.LogError(exception, "Entity event handler for {EventType} failed", evt.GetType().Name);
            }
        }
    }

    private IDisposable Add(Type eventType, Action<object> handler)
    {
        lock (_gate)
        {
            if (!_handlers.TryGetValue(eventType, out var list))
            {
                list = new List<Action<object>>();
                _handlers[eventType] = list;
            }
            list.Add(handler);
        }
        return new Registration(this, eventType, handler);
    }

    private void Remove(Type eventType, Action<object> handler)
    {
        lock (_gate)
        {
            if (_handlers.TryGetValue(eventType, out var list))
            {
                // Each Add makes a new wrapper delegate, so disposing one of two registrations of
                // the same handler removes only that one entry.
                list.Remove(handler);
            }
        }
    }

    private sealed class Registration : IDisposable
    {
        private EntityEventStore? _store;
        private readonly Type _eventType;
        private readonly Action<object> _handler;

        public Registration(EntityEventStore store, Type eventType, Action<object> handler)
        {
            _store = store;
            _eventType = eventType;
            _handler = handler;
        }

        public void Dispose()
        {
            // Exchange clears the store atomically, so a repeated or concurrent Dispose gets null
            // and removes nothing.
            Interlocked.Exchange(ref _store, null)?.Remove(_eventType, _handler);
        }
    }
}
