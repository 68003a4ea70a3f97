namespace Shared.Common.Entities;

/// <summary>What one production-run product has given in one production batch: reported (labelled) and confirmed boxes.</summary>
public class ProductionRunProductBatch
{
    public Guid? Id { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public Guid? ProductionRunProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReportedQuantity { get; set; }
    public List<ProductionRunBox> ProductionRunBoxes { get; set; } = [];
}
