using Shared.Common.Entities;
using Shared.Common.Enums;

namespace Shared.Common.ValueObjects;

/// <summary>Stock of one lot of a product in the production stock map, with where the eggs came from.</summary>
public class ProductionStockMapItem
{
    public EggProducerTypeCode EggProducerTypeCode { get; set; }

    /// <summary>The supplier of an external lot.</summary>
    public Supplier? Supplier { get; set; }

    /// <summary>The origin location of an internal lot.</summary>
    public Location? Location { get; set; }

    public Product Product { get; set; }

    public Lot Lot { get; set; }

    public decimal Quantity { get; set; }

    public DateTime? LayDate { get; set; }

    public UOM UOM { get; set; }
}
