/*
 * One product consumed by a piece of grader equipment.
 */
namespace Shared.Common.Entities;

public class EggGraderEquipmentConsumable
{
    public Guid? Id { get; set; }
    public Guid? EggGraderEquipmentId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
}
