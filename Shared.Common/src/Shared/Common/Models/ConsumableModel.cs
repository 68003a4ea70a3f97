using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>A consumable of an egg grader equipment with its stock at the grader's virtual location for the equipment's track (Zone).</summary>
public class ConsumableModel
{
    public EggGraderEquipment EggGraderEquipment { get; set; }

    public Product? Product { get; set; }

    public int? Zone { get; set; }

    public Location Location { get; set; }

    public StockLevel? StockLevel { get; set; }
}
