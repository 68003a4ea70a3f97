/*
 * A document status with a code, plus fixed ids for four known statuses.
 */
namespace Shared.Common.Entities;

public class DocumentStatus
{
    /// <summary>
    /// Static readonly and parsed from literals, so these ids stay fixed for the life of the
    /// process.
    /// </summary>
    public static readonly Guid OpenId = new("00000000-0000-0000-0002-000000000001");
    public static readonly Guid ConfirmedId = new("00000000-0000-0000-0002-000000000002");
    public static readonly Guid ClosedId = new("00000000-0000-0000-0002-000000000003");
    public static readonly Guid FinishedId = new("00000000-0000-0000-0002-000000000004");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
