namespace Shared.Common.Util;

public static class TerminalUtil
{
    /// <summary>What a terminal screen needs: the per-document-type print settings read by TerminalModel.</summary>
    public static string[] PdaIncludes => [
        "TerminalDocumentTypes",
    ];

    /// <summary>Loaded before a terminal is changed and saved, so the save carries its print settings back.</summary>
    public static string[] EditIncludes => [
        "TerminalDocumentTypes",
    ];
}
