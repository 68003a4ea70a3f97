/*
 * Criteria for listing or counting documents: type, status ids to include or exclude, customer,
 * supplier, date, maximum date and minimum promised delivery date.
 */
namespace Shared.Common.Filters;

public class DocumentFilter
{
    public Guid? DocumentTypeId { get; set; }
    public List<Guid>? DocumentStatusIds { get; set; }
    public List<Guid>? ExcludedDocumentStatusIds { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? SupplierId { get; set; }
    public DateTime? Date { get; set; }
    public DateTime? MaxDate { get; set; }
    public DateTime? MinPromisedDeliveryDate { get; set; }
}
