/*
 * One piece of grader equipment, with an optional track number and a list of consumable products.
 */
namespace Shared.Common.Entities;

public class EggGraderEquipment
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? EggGraderId { get; set; }
    public int? EggGraderTrack { get; set; }
    public List<EggGraderEquipmentConsumable> EggGraderEquipmentConsumables { get; set; } = [];
}
