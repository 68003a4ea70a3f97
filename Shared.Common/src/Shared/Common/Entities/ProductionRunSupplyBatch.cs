namespace Shared.Common.Entities;

/// <summary>What one egg supply of a production run has fed into one production batch.</summary>
public class ProductionRunSupplyBatch
{
    public Guid? Id { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public Guid? ProductionRunSupplyId { get; set; }
    public bool IsConfirmed { get; set; }
    public decimal DirtyQuantity { get; set; }
    public decimal CrackedQuantity { get; set; }
}
