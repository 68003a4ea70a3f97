/*
 * Holds the fixed set of dotted navigation paths, each naming a chain of related entities, that
 * callers can pass as the includes when loading a production run.
 */
namespace Shared.Common.Util;

/// <summary>
/// Includes is an expression-bodied property over a collection expression, so every read builds a
/// fresh array and a caller that edits its copy changes no other caller's list.
/// </summary>
public static class ProductionRunUtil
{
    /// <summary>Everything ProductionRunModel reads: products, supplies, batches with their rows and boxes, the grader with its equipments' consumables.</summary>
    public static string[] Includes => [
        "DestinationLocation",
        "EggGrader.EggGraderEquipments.EggGraderEquipmentConsumables.Product",
        "ProductionBatches.EggProductionSystem",
        "ProductionBatches.PackingCenterLocation",
        "ProductionBatches.ProductionRunProductBatches.ProductionRunBoxes",
        "ProductionBatches.ProductionRunSupplyBatches",
        "ProductionRunProducts.BOM",
        "ProductionRunProducts.NextProductPackaging.ProductPackagingLines.Product",
        "ProductionRunProducts.Product.EggGrade",
        "ProductionRunProducts.Product.ProductEggSizeMappings.EggSize",
        "ProductionRunProducts.ProductionState",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product",
        "ProductionRunStatus",
        "ProductionRunSupplies.EggProductionSystem",
        "ProductionRunSupplies.ProductionRunSupplyStatus",
    ];
}
