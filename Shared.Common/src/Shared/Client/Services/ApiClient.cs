/*
 * Builds one SignalR connection in the constructor and routes its reconnect and close callbacks,
 * plus StartAsync, through SetConnectedAsync. That method reports each real change of state once.
 * InvokeAsync passes calls straight to the connection, so it needs StartAsync to have succeeded
 * first. Server entity messages arrive in OnEntityEvent, which maps them by reflection to
 * Shared.Events events and publishes them on the injected store.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Events;
using Shared.Events.Events;
using Shared.Events.Interfaces;

namespace Shared.Client.Services;

/// <summary>
/// <see cref="IApiClient"/> over a SignalR hub connection to <c>{serverUrl}/hub</c>. It reconnects on its
/// own, reports every change of the connection through Connected / Disconnected, and turns the
/// server's entity messages into Shared.Events events on the <see cref="IEntityEventStore"/>.
/// </summary>
public class ApiClient : IApiClient, IAsyncDisposable, IDisposable
{
    private readonly HubConnection _connection;
    private readonly IEntityEventStore _entityEventStore;
    private readonly ILogger<ApiClient>? _logger;
    private readonly object _stateGate = new();
    /// <summary>
    /// Last state reported to subscribers; it starts false, so the first successful StartAsync
    /// raises Connected.
    /// </summary>
    private bool _announcedConnected;

    public ApiClient(string serverUrl, IEntityEventStore entityEventStore, ILogger<ApiClient>? logger = null)
    {
        _entityEventStore = entityEventStore;
        _logger = logger;
        _connection = new HubConnectionBuilder()
            .WithUrl(serverUrl.TrimEnd('/') + "/hub")
            .WithAutomaticReconnect()
            // Entities point back at their parents, so cycles are cut on both ends.
            .AddJsonProtocol(options => options.PayloadSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles)
            .Build();

        // Reconnecting and Closed both report false; when reconnection gives up, Reconnecting
        // raises Disconnected and the following Closed raises nothing.
        _connection.Reconnecting += _ => SetConnectedAsync(false);
        _connection.Reconnected += _ => SetConnectedAsync(true);
        _connection.Closed += _ => SetConnectedAsync(false);
        _connection.On<string, Guid, string>(EntityEventMessage.Name, OnEntityEvent);
    }

    public event Func<Task>? Connected;

    public event Func<Task>? Disconnected;

    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _connection.StartAsync(cancellationToken);
        // Announced only after the start completes, so a failed start throws without raising
        // Connected.
        await SetConnectedAsync(true);
    }

    public Task<T> InvokeAsync<T>(string methodName, object?[] args, CancellationToken cancellationToken = default)
    {
        return _connection.InvokeCoreAsync<T>(methodName, args, cancellationToken);
    }

    public Task InvokeAsync(string methodName, object?[] args, CancellationToken cancellationToken = default)
    {
        return _connection.InvokeCoreAsync(methodName, args, cancellationToken);
    }

    /// <summary>
    /// Raises Connected or Disconnected when the state differs from the last one reported.
    /// </summary>
    private async Task SetConnectedAsync(bool connected)
    {
        // The lock covers only the compare-and-set, because handlers must be awaited and await is
        // not allowed inside a lock.
        lock (_stateGate)
        {
            if (_announcedConnected == connected)
            {
                return;
            }
            _announcedConnected = connected;
        }

        var handlers = connected ? Connected : Disconnected;
        if (handlers == null)
        {
            return;
        }

        // Each subscriber is awaited on its own so that one throwing does not stop the rest.
        // Invoking the multicast delegate directly would return only the last handler's task.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<Task>>())
        {
            try
            {
                await handler();
            }
            catch (Exception exception)
            {
                _logger?.LogError(exception, "Connection state handler failed");
            }
        }
    }

    /// <summary>
    /// Publishes the event that matches one server message (see <see cref="EntityEventMessage"/>).
    /// </summary>
    private void OnEntityEvent(string entityTypeName, Guid entityId, string kind)
    {
        object? evt;
        if (kind == EntityEventMessage.LeaseChanged)
        {
            evt = new DocumentLeaseChangedEvent(entityId);
        }
        else
        {
            // The name is resolved within this assembly, so "Document" becomes
            // Shared.Common.Entities.Document, and unknown names are logged and dropped.
            var entityType = typeof(ApiClient).Assembly.GetType("Shared.Common.Entities." + entityTypeName);
            if (entityType == null)
            {
                _logger?.LogWarning("Entity event for unknown entity type {EntityType} ignored", entityTypeName);
                return;
            }

            // The key type is always Guid, and EntitiesChanged gets a one-element list holding the
            // single id.
            evt = kind switch
            {
                EntityEventMessage.Changed => Activator.CreateInstance(
                    typeof(EntityChangedEvent<,>).MakeGenericType(entityType, typeof(Guid)), entityId),
                EntityEventMessage.Updated => Activator.CreateInstance(
                    typeof(EntityUpdatedEvent<,>).MakeGenericType(entityType, typeof(Guid)), entityId),
                EntityEventMessage.EntitiesChanged => Activator.CreateInstance(
                    typeof(EntitiesChangedEvent<,>).MakeGenericType(entityType, typeof(Guid)), (IReadOnlyList<Guid>)[entityId]),
                _ => null,
            };
            if (evt == null)
            {
                _logger?.LogWarning("Entity event of unknown kind {Kind} ignored", kind);
                return;
            }
        }

        _entityEventStore.Publish(evt);
    }

    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        // Blocks the caller until the asynchronous disposal of the connection finishes.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
