/*
 * A product with name, GTIN, type, units and egg attributes, plus its unit conversions,
 * packagings, egg sizes, pack specifications and BOMs. Each link is an id beside a nullable
 * navigation, and the five lists start empty rather than null.
 */
namespace Shared.Common.Entities;

public class Product
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string GTIN { get; set; } = string.Empty;
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
    /// <summary>
    /// Three separate unit links: the product's own unit and default units for purchase and sales;
    /// any of them may be null.
    /// </summary>
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? DefaultPurchaseUOMId { get; set; }
    public UOM? DefaultPurchaseUOM { get; set; }
    public Guid? DefaultSalesUOMId { get; set; }
    public UOM? DefaultSalesUOM { get; set; }
    public Guid? EggGradeId { get; set; }
    public EggGrade? EggGrade { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? EggDefectId { get; set; }
    public EggDefect? EggDefect { get; set; }
    public Guid? PackagingMaterialTypeId { get; set; }
    public PackagingMaterialType? PackagingMaterialType { get; set; }
    public Guid? StockTrackingTypeId { get; set; }
    public StockTrackingType? StockTrackingType { get; set; }
    public List<ProductUom> ProductUoms { get; set; } = [];
    public List<ProductPackaging> ProductPackagings { get; set; } = [];
    public List<ProductEggSizeMapping> ProductEggSizeMappings { get; set; } = [];
    public List<PackSpecProduct> PackSpecProducts { get; set; } = [];
    public List<BOM> BOMs { get; set; } = [];
}
