// Stand-in for the backend server: the print server, with no printer behind it.
namespace ApiServer.Services;

/// <summary>Accepts print jobs: each is logged and kept in <see cref="Requests"/> (for tests); nothing is printed.</summary>
public class PrintServer(ILogger<PrintServer> logger)
{
    private readonly List<PrintRequest> _requests = [];

    public IReadOnlyList<PrintRequest> Requests
    {
        get
        {
            lock (_requests)
            {
                return [.. _requests];
            }
        }
    }

    public Task PrintAsync(string method, params object?[] arguments)
    {
        lock (_requests)
        {
            _requests.Add(new PrintRequest(method, arguments));
        }
        logger.LogInformation("Print job {Method}({Arguments}) recorded, no printer", method, string.Join(", ", arguments));
        return Task.CompletedTask;
    }
}
