using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>A product as lists and document lines show it, with the stock figures a search adds.</summary>
public class ProductModel
{
    private readonly Product _product;

    public ProductModel(Product product)
    {
        _product = product;
    }

    public Guid? Id => _product.Id;

    public string Name => _product.Name;

    public ProductType? ProductType => _product.ProductType;

    public EggProductionSystem? EggProductionSystem => _product.EggProductionSystem;

    public IEnumerable<ProductUom> ProductUoms => _product.ProductUoms;

    /// <summary>Quantity in stock, in the product's base unit.</summary>
    public decimal CurrentStock { get; set; }

    /// <summary>Quantity still to deliver on open customer orders, in the product's base unit.</summary>
    public decimal OutstandingOrders { get; set; }

    public Product GetEntity() => _product;
}
