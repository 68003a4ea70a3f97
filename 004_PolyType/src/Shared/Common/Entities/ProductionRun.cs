namespace Shared.Common.Entities;

public class ProductionRun
{
    public Guid? Id { get; set; }
}
