namespace Shared.Client.Enums;

/// <summary>
/// How widely the client works: one terminal's building, or the whole enterprise.
/// </summary>
public enum ApplicationMode
{
    /// <summary>Limited to the building of the session's terminal.</summary>
    Terminal,

    /// <summary>Every location of the enterprise.</summary>
    Enterprise,
}
