namespace Shared.Common.Util;

public static class EggGraderUtil
{
    /// <summary>The grader as a production run shows it: its equipments with their consumable products.</summary>
    public static string[] ProductionRunIncludes => [
        "EggGraderEquipments.EggGraderEquipmentConsumables.Product",
    ];
}
