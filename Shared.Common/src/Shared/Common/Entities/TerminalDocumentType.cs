namespace Shared.Common.Entities;

/// <summary>How a terminal prints the documents of one type.</summary>
public class TerminalDocumentType
{
    public Guid? Id { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public string Printer { get; set; } = string.Empty;
    public string ReportFileId { get; set; } = string.Empty;
    public int NumCopies { get; set; }
}
