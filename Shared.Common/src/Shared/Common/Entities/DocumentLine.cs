/*
 * One numbered line of a document: a product with its quantity and units, links to packaging and
 * BOM, and its allocations.
 */
using Shared.Common.Enums;

namespace Shared.Common.Entities;

public class DocumentLine
{
    public Guid? Id { get; set; }
    public int LineNumber { get; set; }
    public DocumentLineType DocumentLineType { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? MainUOMId { get; set; }
    public UOM? MainUOM { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? BOMId { get; set; }
    public BOM? BOM { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Kept apart from Quantity, so a line holds the ordered amount and the current amount side by
    /// side.
    /// </summary>
    public decimal OrderedQuantity { get; set; }
    /// <summary>
    /// A numerator and denominator held as longs keep a unit ratio such as 1/3 exact; both start at
    /// 0.
    /// </summary>
    public long UOMToMainNumerator { get; set; }
    public long UOMToMainDenominator { get; set; }
    public Guid? OriginDocumentId { get; set; }
    public Guid? OriginDocumentLineId { get; set; }
    public List<DocumentLineAllocation> DocumentLineAllocations { get; set; } = [];
}
