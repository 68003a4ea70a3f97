// Stand-in for the backend server: one numbering counter.
namespace ApiServer.Data;

/// <summary>The last number handed out for one key (SSCC per GS1 prefix and extension digit, LPN per series, location and day).</summary>
public class SequenceCounter
{
    public string Key { get; set; } = string.Empty;

    public long Value { get; set; }
}
