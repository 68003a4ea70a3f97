// Stand-in for the backend server: one recorded print job.
namespace ApiServer.Services;

/// <summary>A print job as the client sent it: the hub method and its arguments.</summary>
public record PrintRequest(string Method, object?[] Arguments);
