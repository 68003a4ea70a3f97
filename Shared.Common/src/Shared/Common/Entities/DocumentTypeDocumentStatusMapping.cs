/*
 * Pairs a document type with a status, with a sort position and initial and final flags that
 * default to false.
 */
namespace Shared.Common.Entities;

public class DocumentTypeDocumentStatusMapping
{
    public Guid? Id { get; set; }
    public Guid? DocumentTypeId { get; set; }
    public Guid? DocumentStatusId { get; set; }
    public DocumentStatus? DocumentStatus { get; set; }
    public int SortOrder { get; set; }
    public bool IsInitial { get; set; }
    public bool IsFinal { get; set; }
}
