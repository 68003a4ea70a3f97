namespace Shared.Common.Entities;

public class ProductionRunSupplyStatus
{
    public Guid? Id { get; set; }
}
