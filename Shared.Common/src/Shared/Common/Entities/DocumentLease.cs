/*
 * Ties a document to a session and, optionally, to a terminal.
 */
namespace Shared.Common.Entities;

public class DocumentLease
{
    public Guid? Id { get; set; }
    public Guid DocumentId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid SessionId { get; set; }
}
