using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>A packaging material needed for an entry, with the quantity required and the quantity in stock.</summary>
public class PackagingMaterialStockModel
{
    public Product Product { get; set; }

    public decimal RequiredQuantity { get; set; }

    public decimal AvailableQuantity { get; set; }
}
