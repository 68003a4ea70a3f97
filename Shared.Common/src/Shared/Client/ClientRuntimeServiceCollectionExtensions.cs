using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Client.Processors;
using Shared.Client.Services;
using Shared.Common.Services;
using Shared.Events.Eventing;
using Shared.Events.Interfaces;

namespace Shared.Client;

/// <summary>
/// Registers the non-WPF client runtime.
/// </summary>
public static class ClientRuntimeServiceCollectionExtensions
{
    private static readonly string[] ForwardedNamespaces = ["Shared.Common.Interfaces", "Reporting.Interfaces"];

    /// <summary>
    /// Registers (each only if not registered yet, all singletons but the transient
    /// <see cref="BarcodeProcessor"/>) the entity event store, the <see cref="ApiClient"/> for
    /// <paramref name="serverUrl"/> (also as <see cref="IApiClient"/>), the <see cref="SessionManager"/>,
    /// the <see cref="DocumentPrintingService"/>, the <see cref="DocumentSynchronizer"/> as
    /// <see cref="IDocumentSynchronizer"/>, and a <see cref="HubServiceProxy"/> for every interface that
    /// <see cref="GetHubServiceInterfaces"/> lists. Logging is not registered here.
    /// </summary>
    public static IServiceCollection AddClientRuntime(this IServiceCollection services, string serverUrl)
    {
        services.TryAddSingleton<IEntityEventStore, EntityEventStore>();
        services.TryAddSingleton(sp => new ApiClient(serverUrl, sp.GetRequiredService<IEntityEventStore>(), sp.GetService<ILogger<ApiClient>>()));
        services.TryAddSingleton<IApiClient>(sp => sp.GetRequiredService<ApiClient>());
        services.TryAddSingleton<SessionManager>();
        services.TryAddSingleton<DocumentPrintingService>();
        services.TryAddSingleton<IDocumentSynchronizer, DocumentSynchronizer>();
        services.TryAddTransient<BarcodeProcessor>();
        services.TryAddTransient<ProductionReplenishmentService>();

        foreach (var interfaceType in GetHubServiceInterfaces())
        {
            services.TryAddSingleton(interfaceType, sp => HubServiceProxy.Create(interfaceType, sp.GetRequiredService<IApiClient>()));
        }

        return services;
    }

    /// <summary>
    /// The interfaces served by the hub: every public interface of this assembly in
    /// Shared.Common.Interfaces or Reporting.Interfaces whose name ends in Service or Store, and
    /// <see cref="IDocumentLeaseStore"/>.
    /// </summary>
    public static IEnumerable<Type> GetHubServiceInterfaces()
    {
        return typeof(ClientRuntimeServiceCollectionExtensions).Assembly.GetTypes()
            .Where(t => t.IsInterface && t.IsPublic && !t.IsGenericTypeDefinition
                && ForwardedNamespaces.Contains(t.Namespace)
                && (t.Name.EndsWith("Service", StringComparison.Ordinal) || t.Name.EndsWith("Store", StringComparison.Ordinal)))
            .Append(typeof(IDocumentLeaseStore));
    }
}
