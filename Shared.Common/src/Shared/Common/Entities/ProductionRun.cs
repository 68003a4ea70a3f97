/*
 * A run on one grader toward a destination location, with its status and lists of products,
 * supplies and batches, all starting empty; ProductionBatch points back through ProductionRunId.
 */
namespace Shared.Common.Entities;

public class ProductionRun
{
    public Guid? Id { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? ProductionRunStatusId { get; set; }
    public ProductionRunStatus? ProductionRunStatus { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public List<ProductionRunProduct> ProductionRunProducts { get; set; } = [];
    public List<ProductionRunSupply> ProductionRunSupplies { get; set; } = [];
    public List<ProductionBatch> ProductionBatches { get; set; } = [];
}
