using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>Quantity of a product still to deliver on open customer orders, in one unit of measure.</summary>
public class OutstandingOrderDemandEntry
{
    public Product Product { get; set; }

    public UOM Uom { get; set; }

    public Customer? Customer { get; set; }

    public DateTime? PromisedDeliveryDate { get; set; }

    public decimal TotalQuantity { get; set; }
}
