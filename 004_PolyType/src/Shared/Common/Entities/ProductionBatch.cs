namespace Shared.Common.Entities;

public class ProductionBatch
{
    public Guid? Id { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
}
