namespace Shared.Common.Entities;

public class ProductionRunBox
{
    public Guid? Id { get; set; }
    public string BoxCode { get; set; } = string.Empty;
}
