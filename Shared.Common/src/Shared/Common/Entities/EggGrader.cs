/*
 * A grader with its packing-centre location and its list of equipment, which starts empty.
 */
namespace Shared.Common.Entities;

public class EggGrader
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public List<EggGraderEquipment> EggGraderEquipments { get; set; } = [];
}
