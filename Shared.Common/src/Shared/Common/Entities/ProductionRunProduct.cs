/*
 * A product made in a production run, with its BOM, production state, manual flag and start date.
 */
namespace Shared.Common.Entities;

public class ProductionRunProduct
{
    public Guid? Id { get; set; }
    public Guid? ProductionRunId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? BOMId { get; set; }
    public BOM? BOM { get; set; }
    /// <summary>
    /// Current and next packaging are two separate links, and either may be null.
    /// </summary>
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? NextProductPackagingId { get; set; }
    public ProductPackaging? NextProductPackaging { get; set; }
    public Guid? ProductionStateId { get; set; }
    public ProductionState? ProductionState { get; set; }
    public bool IsManual { get; set; }
    public DateTime? StartDate { get; set; }
}
