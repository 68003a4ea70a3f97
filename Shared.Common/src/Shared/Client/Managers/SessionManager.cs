using Shared.Client.Enums;

namespace Shared.Client.Managers;

/// <summary>
/// Who and where the running client is. Filled from settings at start.
/// </summary>
public class SessionManager
{
    public Guid? TerminalId { get; set; }

    public Guid? UserId { get; set; }

    public ApplicationMode ApplicationMode { get; set; }

    public bool HasOfflineSupport { get; set; }
}
