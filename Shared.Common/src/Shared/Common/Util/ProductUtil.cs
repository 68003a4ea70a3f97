using Shared.Common.Entities;

namespace Shared.Common.Util;

public static class ProductUtil
{
    /// <summary>Enough to list a product and to give a document line its unit options.</summary>
    public static string[] MinimalIncludes => [
        "EggDefect",
        "EggProductionSystem",
        "ProductType",
        "ProductUoms",
        "ProductUoms.UOM",
        "UOM",
    ];

    /// <summary>
    /// A product that is produced: its units, packagings and BOMs, with the component products and their units,
    /// so finished-product and component lines can be built from it.
    /// </summary>
    public static string[] ProductionRunIncludes => [
        "BOMs",
        "BOMs.Lines",
        "BOMs.Lines.Product",
        "BOMs.Lines.Product.ProductType",
        "BOMs.Lines.Product.ProductUoms",
        "BOMs.Lines.Product.ProductUoms.UOM",
        "BOMs.Lines.Product.UOM",
        "EggGrade",
        "ProductEggSizeMappings",
        "ProductEggSizeMappings.EggSize",
        "ProductPackagings",
        "ProductPackagings.ProductPackagingLines",
        "ProductPackagings.ProductPackagingLines.Product",
        "ProductPackagings.ProductPackagingLines.Product.ProductType",
        "ProductPackagings.ProductPackagingLines.Product.ProductUoms",
        "ProductPackagings.ProductPackagingLines.Product.ProductUoms.UOM",
        "ProductPackagings.ProductPackagingLines.Product.UOM",
        "ProductType",
        "ProductUoms",
        "ProductUoms.UOM",
        "UOM",
    ];

    /// <summary>The codes of the product's egg sizes, joined by "/" (e.g. "M/L"); needs ProductEggSizeMappings.EggSize.</summary>
    public static string GetEggSizeCode(Product product) =>
        string.Join("/", product.ProductEggSizeMappings.Select(m => m.EggSize?.Code));

    /// <summary>The descriptions of the product's egg sizes, joined by "/".</summary>
    public static string GetEggSizeDescription(Product product) =>
        string.Join("/", product.ProductEggSizeMappings.Select(m => m.EggSize?.Description));
}
