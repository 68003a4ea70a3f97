namespace Shared.Common.Entities;

public class EggGraderEquipment
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
