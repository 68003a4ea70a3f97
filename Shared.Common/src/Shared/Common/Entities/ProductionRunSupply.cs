/*
 * A run's supply with status and production system; nothing here limits how many supplies of a run
 * have IsNext set.
 */
namespace Shared.Common.Entities;

public class ProductionRunSupply
{
    public Guid? Id { get; set; }
    public Guid? ProductionRunId { get; set; }
    public Guid? ProductionRunSupplyStatusId { get; set; }
    public ProductionRunSupplyStatus? ProductionRunSupplyStatus { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public bool IsNext { get; set; }
    public int SortOrder { get; set; }
}
