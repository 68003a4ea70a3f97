using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>One packaging of a run product that uses the parent's material, with the material quantity per packaging unit.</summary>
public class ProductionReplenishmentLineModel
{
    public ProductionReplenishmentModel Parent { get; set; }

    public ProductionRunProductModel? ProductionRunProduct { get; set; }

    public ProductPackaging? ProductPackaging { get; set; }

    public decimal Quantity { get; set; }
}
