using System.Collections.Concurrent;
using System.Reflection;
using Shared.Client.Interfaces;

namespace Shared.Client.Services;

/// <summary>
/// Client side of a service interface: each call of an interface method becomes a call of the hub
/// method <c>&lt;Area&gt;_&lt;MethodName&gt;</c> with the same arguments in the same order, where Area is
/// the interface name without the leading I and the trailing Service or Store
/// (IDocumentService.GetAllAsync -> "Document_GetAllAsync").
/// </summary>
public class HubServiceProxy : DispatchProxy
{
    private static readonly MethodInfo InvokeTypedMethod =
        typeof(HubServiceProxy).GetMethod(nameof(InvokeTyped), BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static readonly ConcurrentDictionary<Type, MethodInfo> TypedInvokers = new();

    private IApiClient _apiClient = null!;
    private string _area = string.Empty;

    /// <summary>
    /// Makes an implementation of <paramref name="interfaceType"/> that forwards to the hub through
    /// <paramref name="apiClient"/>.
    /// </summary>
    public static object Create(Type interfaceType, IApiClient apiClient)
    {
        var proxy = (HubServiceProxy)DispatchProxy.Create(interfaceType, typeof(HubServiceProxy));
        proxy._apiClient = apiClient;
        proxy._area = GetArea(interfaceType);
        return proxy;
    }

    /// <summary>
    /// The hub area of a service interface: IDocumentService -> "Document", IDocumentLeaseStore -> "DocumentLease".
    /// </summary>
    public static string GetArea(Type interfaceType)
    {
        var name = interfaceType.Name;
        if (name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]))
        {
            name = name[1..];
        }
        if (name.EndsWith("Service", StringComparison.Ordinal))
        {
            name = name[..^"Service".Length];
        }
        else if (name.EndsWith("Store", StringComparison.Ordinal))
        {
            name = name[..^"Store".Length];
        }
        return name;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var hubMethod = _area + "_" + targetMethod!.Name;
        args ??= [];
        var returnType = targetMethod.ReturnType;

        if (returnType == typeof(Task))
        {
            return _apiClient.InvokeAsync(hubMethod, args);
        }

        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var invoker = TypedInvokers.GetOrAdd(returnType.GetGenericArguments()[0], t => InvokeTypedMethod.MakeGenericMethod(t));
            return invoker.Invoke(this, [hubMethod, args]);
        }

        throw new NotSupportedException($"{targetMethod.DeclaringType?.Name}.{targetMethod.Name} does not return a Task and cannot be called on the server.");
    }

    private Task<T> InvokeTyped<T>(string hubMethod, object?[] args)
    {
        return _apiClient.InvokeAsync<T>(hubMethod, args);
    }
}
