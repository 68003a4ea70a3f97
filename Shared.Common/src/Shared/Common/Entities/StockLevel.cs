/*
 * A stock quantity for one combination of product, packaging, location, lot, handling unit and
 * unit; it has no Id of its own.
 */
namespace Shared.Common.Entities;

public class StockLevel
{
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
    public Guid? LotId { get; set; }
    public Lot? Lot { get; set; }
    public Guid? HandlingUnitId { get; set; }
    public HandlingUnit? HandlingUnit { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    /// <summary>
    /// Quantity and Available are separate values, and nothing here keeps Available within
    /// Quantity.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Available { get; set; }
    public DateTime LastEnteredAt { get; set; }
}
