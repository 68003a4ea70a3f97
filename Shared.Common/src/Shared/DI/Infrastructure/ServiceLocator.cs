using Microsoft.Extensions.DependencyInjection;

namespace Shared.DI.Infrastructure;

/// <summary>
/// Static access to the application's service provider, for classes that are created with
/// <c>new</c> (views, dialogs, view models) rather than by the container.
/// </summary>
public static class ServiceLocator
{
    /// <summary>
    /// The built provider. Set by the program start (and by tests) before anything resolves from it.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; set; }

    public static T GetRequiredService<T>() where T : notnull
    {
        if (ServiceProvider == null)
        {
            throw new InvalidOperationException("ServiceLocator.ServiceProvider has not been set.");
        }
        return ServiceProvider.GetRequiredService<T>();
    }
}
