/*
 * Tests two client pieces. The first is EntityEventStore, which hands a published event only to
 * handlers registered for that exact closed event type and stops calling a handler once its
 * registration is disposed. The second is ViewModelBase: EnsureInitializedAsync shares one
 * initialization task among concurrent callers, and DisposeAsync disposes the registrations the
 * view model passed to RegisterDisposable. The view model test first puts a provider into the
 * static ServiceLocator with an inline UI-thread helper, so base-class work sent to the UI thread
 * runs synchronously on the test thread.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.ViewModels;
using Shared.Common.Entities;
using Shared.DI.Infrastructure;
using Shared.Events.Eventing;
using Shared.Events.Events;
using Shared.Ui.Interfaces;

namespace Tests.Client;

public class ClientRuntimeTests
{
    [Fact]
    public void Event_store_delivers_only_to_handlers_of_the_event_type_and_not_after_disposal()
    {
        var store = new EntityEventStore();
        var terminalIds = new List<Guid>();
        var documentEvents = 0;
        // Only this Terminal handler is kept for disposal; the Document handler is registered
        // alongside it to show that an event of another type never reaches it.
        var registration = store.RegisterHandler<EntityChangedEvent<Terminal, Guid>>(e => terminalIds.Add(e.EntityId));
        store.RegisterHandler<EntityChangedEvent<Document, Guid>>(_ => documentEvents++);
        var id = Guid.NewGuid();

        store.Publish(new EntityChangedEvent<Terminal, Guid>(id));
        // Disposing between the two publishes means the second Terminal event, with its fresh id,
        // must not be added to the list.
        registration.Dispose();
        store.Publish(new EntityChangedEvent<Terminal, Guid>(Guid.NewGuid()));

        Assert.Equal([id], terminalIds);
        Assert.Equal(0, documentEvents);
    }

    private sealed class InlineUIThreadHelper : IUIThreadHelper
    {
        public void RunOnUIThread(Action action) => action();

        public Task RunOnUIThreadAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public Task RunOnUIThreadAsync(Func<Task> asyncAction) => asyncAction();
    }

    private sealed class CountingViewModel : ViewModelBase
    {
        /// <summary>
        /// Gate keeps InitializeAsync pending until the test completes it, so both
        /// EnsureInitializedAsync calls arrive while the first initialization is still running.
        /// </summary>
        public readonly TaskCompletionSource Gate = new();
        public int Initializations;

        protected override async Task InitializeAsync()
        {
            Interlocked.Increment(ref Initializations);
            await Gate.Task;
        }

        public void Register(IDisposable disposable) => RegisterDisposable(disposable);
    }

    [Fact]
    public async Task ViewModelBase_initializes_once_for_concurrent_callers_and_DisposeAsync_releases_registrations()
    {
        // ServiceLocator.ServiceProvider is a static property, so this assignment replaces the
        // provider for every caller in the process.
        ServiceLocator.ServiceProvider = new ServiceCollection()
            .AddSingleton<IUIThreadHelper, InlineUIThreadHelper>()
            .BuildServiceProvider();
        var viewModel = new CountingViewModel();

        var first = viewModel.EnsureInitializedAsync();
        var second = viewModel.EnsureInitializedAsync();
        viewModel.Gate.SetResult();
        await Task.WhenAll(first, second);
        // The two callers receive the very same task object, and the counter shows the overridden
        // InitializeAsync ran once.
        Assert.Same(first, second);
        Assert.Equal(1, viewModel.Initializations);

        var store = new EntityEventStore();
        var received = 0;
        viewModel.Register(store.RegisterHandler<EntityChangedEvent<Document, Guid>>(_ => received++));
        // DisposeAsync disposes the registration handed to RegisterDisposable, so the handler is
        // gone before the next publish.
        await viewModel.DisposeAsync();
        store.Publish(new EntityChangedEvent<Document, Guid>(Guid.NewGuid()));
        Assert.Equal(0, received);
    }
}
