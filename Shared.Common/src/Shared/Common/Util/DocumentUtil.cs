/*
 * Static helpers for working with warehouse documents; the class keeps no state of its own.
 * CalculateFulfillmentState folds per-line shipped quantities into one state, and the include
 * properties hand out dotted navigation paths that say which related data to load for each kind of
 * document. GetUnsentCustomerOrders loads confirmed orders and finished documents through
 * IDocumentService, links them by OriginDocumentLineId and subtracts what was delivered.
 * TryCreateHandlingUnitAsync allocates a counter, builds an SSCC or series-based identifier, saves
 * the handling unit and reloads it. The two GetOrCreate methods find a matching line in a
 * DocumentModel or add a new one with its unit of measure already selected.
 */
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Extensions;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.ValueObjects;

namespace Shared.Common.Util;

/// <summary>
/// Every member is static, and no member writes to a shared field, so callers need no setup and can
/// call the members in any order.
/// </summary>
public static class DocumentUtil
{
    /// <summary>
    /// Calcula o estado de expedição de um documento com base nas linhas e quantidades expedidas.
    /// </summary>
    /// <param name="documentLines">Lista de linhas do documento.</param>
    /// <param name="fulfilledQuantities">Dicionário com quantidades expedidas por DocumentLineId.</param>
    /// <returns>FulfillmentState: NotShipped, Partial ou Complete.</returns>
    public static FulfillmentState CalculateFulfillmentState(List<DocumentLine> documentLines, Dictionary<Guid, decimal> fulfilledQuantities)
    {
        // Tracks whether at least one counted line has a positive shipped quantity; it is the only
        // thing that separates Partial from NotShipped.
        bool anyShipped = false;
        // Starts true and is only ever cleared, so a list that is empty, or where every line has
        // OrderedQuantity <= 0, ends as Complete.
        bool allFullyShipped = true;

        foreach (var line in documentLines)
        {
            // Lines with nothing ordered neither block Complete nor count as shipped.
            if (line.OrderedQuantity <= 0)
                continue; // Ignorar linhas sem quantidade solicitada

            // Every line that gets this far must have a non-null Id, because reading Value on a
            // null Nullable throws; a line with no entry in the dictionary is treated as not
            // shipped at all.
            if (!fulfilledQuantities.TryGetValue(line.Id.Value, out var shippedQty))
            {
                allFullyShipped = false;
                continue;
            }

            // A zero or negative shipped quantity counts the same as a missing entry.
            if (shippedQty <= 0)
            {
                allFullyShipped = false;
                continue;
            }

            anyShipped = true;

            // Shipping more than was ordered still counts as fully shipped, because only a
            // shortfall clears the flag. Example: ordered 10 and 5, shipped 10 and 0, gives
            // anyShipped true and allFullyShipped false, so the result is Partial.
            if (shippedQty < line.OrderedQuantity)
            {
                allFullyShipped = false;
            }
        }

        // Complete is checked first, so a document where every counted line is fully shipped never
        // reports Partial.
        if (allFullyShipped) return FulfillmentState.Complete;
        if (anyShipped) return FulfillmentState.Partial;
        return FulfillmentState.NotShipped;
    }

    /// <summary>
    /// Each include property is expression-bodied, so every read builds a new array and a caller
    /// that changes it cannot affect later reads. This set loads lines with their allocations, and
    /// the allocations' lot and origin and destination handling units, but no products.
    /// </summary>
    public static string[] QRCodeIncludes => [
        "DocumentLines",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
    ];

    /// <summary>
    /// The only set with no DocumentLines path: it loads just the document's own status, type,
    /// locations, customer and supplier.
    /// </summary>
    public static string[] PdaListIncludes => [
        "DocumentStatus",
        "DocumentType",
        "OriginLocation",
        "DestinationLocation",
        "Customer",
        "Supplier"
    ];

    /// <summary>
    /// Loads everything needed to render a document with its lines and allocations, including
    /// product units of measure down to BaseUom, lot TradeLot, and the country of both the delivery
    /// address and the origin location.
    /// </summary>
    public static string[] PrintIncludes => [
        "Carrier",
        "Customer",
        "DeliveryCustomerAddress",
        "DeliveryCustomerAddress.Country",
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.Lot.TradeLot",
        "DocumentLines.DocumentLineAllocations.MainUOM",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM.BaseUom",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.MainUOM",
        "DocumentLines.Product",
        "DocumentLines.Product.EggProductionSystem",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentStatus",
        "DocumentType",
        "Driver",
        "OriginLocation",
        "OriginLocation.Country",
        "OriginLocation.Parent",
        "Supplier",
        "Vehicle",
    ];

    /// <summary>
    /// The broadest general set. It covers the customer's addresses, every product reference on
    /// both lines and allocations, the PackSpec of origin and destination handling units, and the
    /// supplier's producer sites and product types.
    /// </summary>
    public static string[] DocumentIncludes => [
        "Carrier",
        "Customer",
        "Customer.CustomerAddresses",
        "Customer.CustomerAddresses.Country",
        "DeliveryCustomerAddress",
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.DefaultPurchaseUOM",
        "DocumentLines.Product.DefaultSalesUOM",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.Product.EggProductionSystem",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductEggSizeMappings",
        "DocumentLines.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Product.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentStatus",
        "DocumentType",
        "Driver",
        "OriginLocation",
        "Series",
        "Supplier",
        "Supplier.EggProducerSites",
        "Supplier.SupplierProductTypes",
        "Vehicle"
    ];

    /// <summary>
    /// Lines with products, packaging and units, plus the customer and its addresses; no
    /// allocations, carrier or locations are loaded.
    /// </summary>
    public static string[] DocumentECIncludes => [
        "Customer",
        "Customer.CustomerAddresses",
        "Customer.CustomerAddresses.Country",
        "DeliveryCustomerAddress",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.UOM",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.UOM",
        "DocumentLines.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentStatus",
        "DocumentType",
        "Series"
    ];

    /// <summary>
    /// Lines with products and units plus the supplier and its product types; no allocations and no
    /// customer.
    /// </summary>
    public static string[] DocumentRFIncludes => [
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentStatus",
        "DocumentType",
        "Series",
        "Supplier",
        "Supplier.SupplierProductTypes",
    ];

    /// <summary>
    /// Lines and allocations with lot, handling units and origin location, plus the carrier and the
    /// customer's addresses, but no destination location, driver or vehicle.
    /// </summary>
    public static string[] DocumentEXIncludes => [
        "Carrier",
        "Customer",
        "Customer.CustomerAddresses",
        "Customer.CustomerAddresses.Country",
        "DeliveryCustomerAddress",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentStatus",
        "DocumentType",
        "OriginLocation",
        "Series",
    ];

    /// <summary>
    /// Adds the document-level BOM and its lines, the header Product with its BOMs, ProductionLot
    /// with TradeLot, EggGrader and production batches, and lot details on allocations.
    /// </summary>
    public static string[] DocumentOPIncludes => [
        "DestinationLocation",
        "DocumentType",
        "DocumentStatus",
        "BOM",
        "BOM.Lines",
        "DocumentLines",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.Lot.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Lot.LotType",
        "DocumentLines.DocumentLineAllocations.Lot.Product",
        "DocumentLines.DocumentLineAllocations.Lot.Series",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.ProductionBatch",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentLines.Product",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "EggGrader",
        "ProductionLot",
        "ProductionLot.TradeLot",
        "OriginLocation",
        "Product",
        "Product.BOMs",
        "Product.EggProductionSystem",
        "Product.ProductPackagings",
        "Product.ProductType",
        "Product.StockTrackingType",
        "DocumentProductionBatches.ProductionBatch",
        "ProductPackaging",
        "Series"
    ];

    /// <summary>
    /// Like DocumentOPIncludes but adds BOM per line, ProductionBatch with its packing center,
    /// allocation EggSize, and full product detail for the lot products on allocations.
    /// </summary>
    public static string[] DocumentLPIncludes => [
        "DestinationLocation",
        "ProductionBatch",
        "ProductionBatch.PackingCenterLocation",
        "DocumentType",
        "DocumentStatus",
        "BOM",
        "BOM.Lines",
        "DocumentLines",
        "DocumentLines.BOM",
        "DocumentLines.BOM.Lines",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.EggSize",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.Lot.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Lot.LotType",
        "DocumentLines.DocumentLineAllocations.Lot.Product",
        "DocumentLines.DocumentLineAllocations.Lot.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Lot.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Lot.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Lot.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Lot.Product.ProductPackagings",
        "DocumentLines.DocumentLineAllocations.Lot.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Lot.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Lot.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Lot.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Lot.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Lot.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Lot.Product.UOM",
        "DocumentLines.DocumentLineAllocations.Lot.Series",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductPackagings",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.ProductionBatch",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentLines.Product",
        "DocumentLines.Product.DefaultPurchaseUOM",
        "DocumentLines.Product.DefaultSalesUOM",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.ProductEggSizeMappings",
        "DocumentLines.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "EggGrader",
        "ProductionLot",
        "ProductionLot.TradeLot",
        "OriginLocation",
        "DocumentProductionBatches.ProductionBatch",
        "ProductPackaging",
        "Series"
    ];

    /// <summary>
    /// Full line and allocation detail including handling unit PackSpec, plus the supplier with its
    /// producer sites and product types.
    /// </summary>
    public static string[] DocumentRMIncludes => [
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.DefaultPurchaseUOM",
        "DocumentLines.Product.DefaultSalesUOM",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.Product.EggProductionSystem",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductEggSizeMappings",
        "DocumentLines.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Product.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentStatus",
        "DocumentType",
        "OriginLocation",
        "Series",
        "Supplier",
        "Supplier.EggProducerSites",
        "Supplier.SupplierProductTypes"
    ];

    /// <summary>
    /// Same line and allocation paths as DocumentRMIncludes, without any supplier paths.
    /// </summary>
    public static string[] DocumentMSIncludes => [
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.DefaultPurchaseUOM",
        "DocumentLines.Product.DefaultSalesUOM",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.Product.EggProductionSystem",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductEggSizeMappings",
        "DocumentLines.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Product.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentStatus",
        "DocumentType",
        "OriginLocation",
        "Series",
    ];

    /// <summary>
    /// Same as DocumentMSIncludes except that allocation ProductPackaging is not loaded.
    /// </summary>
    public static string[] DocumentGRIncludes => [
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.DefaultPurchaseUOM",
        "DocumentLines.Product.DefaultSalesUOM",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.Product.EggProductionSystem",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductEggSizeMappings",
        "DocumentLines.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Product.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentStatus",
        "DocumentType",
        "OriginLocation",
        "Series",
    ];

    /// <summary>
    /// Same line and allocation paths as DocumentMSIncludes, plus Driver and Vehicle on the
    /// document.
    /// </summary>
    public static string[] DocumentGTIncludes => [
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.DefaultPurchaseUOM",
        "DocumentLines.Product.DefaultSalesUOM",
        "DocumentLines.Product.EggGrade",
        "DocumentLines.Product.EggProductionSystem",
        "DocumentLines.Product.PackagingMaterialType",
        "DocumentLines.Product.ProductEggSizeMappings",
        "DocumentLines.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.Product.ProductPackagings",
        "DocumentLines.Product.StockTrackingType",
        "DocumentLines.Product.ProductType",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.Product.UOM",
        "DocumentLines.ProductPackaging",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit",
        "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit",
        "DocumentLines.DocumentLineAllocations.OriginHandlingUnit.PackSpec",
        "DocumentLines.DocumentLineAllocations.OriginLocation",
        "DocumentLines.DocumentLineAllocations.Product",
        "DocumentLines.DocumentLineAllocations.Product.DefaultPurchaseUOM",
        "DocumentLines.DocumentLineAllocations.Product.DefaultSalesUOM",
        "DocumentLines.DocumentLineAllocations.Product.EggGrade",
        "DocumentLines.DocumentLineAllocations.Product.EggProductionSystem",
        "DocumentLines.DocumentLineAllocations.Product.PackagingMaterialType",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings",
        "DocumentLines.DocumentLineAllocations.Product.ProductEggSizeMappings.EggSize",
        "DocumentLines.DocumentLineAllocations.Product.ProductType",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms",
        "DocumentLines.DocumentLineAllocations.Product.ProductUoms.UOM",
        "DocumentLines.DocumentLineAllocations.Product.StockTrackingType",
        "DocumentLines.DocumentLineAllocations.Product.UOM",
        "DocumentLines.DocumentLineAllocations.ProductPackaging",
        "DocumentLines.DocumentLineAllocations.UOM",
        "DocumentStatus",
        "DocumentType",
        "Driver",
        "OriginLocation",
        "Series",
        "Vehicle"
    ];

    /// <summary>
    /// Adjusts the time component of create/edit dates for document creation
    /// Business Logic:
    /// - Today → DateTime.Now (current time)
    /// - Past dates → end of day (23:59:59)
    /// - Future dates → start of day (00:00:00)
    /// </summary>
    public static DateTime AdjustTime(DateTime dateTime)
    {
        // Compares calendar days only, against local DateTime.Today. For a value dated today, the
        // time of day passed in is thrown away and the current local time is used instead.
        if (dateTime.Date == DateTime.Today)
        {
            // Today → Now (current time)
            return DateTime.Now;
        }
        // A value dated yesterday at 08:00 is moved to the end of that same day through the
        // EndOfDay extension.
        if (dateTime.Date < DateTime.Today)
        {
            // Past dates → End of day
            return dateTime.EndOfDay();
        }

        // Future dates → Start of day
        return dateTime.Date;
    }

    /// <summary>
    /// Retrieves all unsent customer order lines (EC documents with Confirmed status),
    /// excluding the quantities already delivered in finished order documents (EX documents with Finished status).
    /// </summary>
    /// <param name="minPromisedDeliveryDate">The minimum promised delivery date to filter customer orders.</param>
    /// <param name="eggProductionSystemId">Optional filter for egg production system.</param>
    /// <returns>A list of confirmed customer order documents whose lines have not yet been delivered.</returns>
    public static async Task<List<Document>> GetUnsentCustomerOrders(IDocumentService documentService, DateTime minPromisedDeliveryDate, Guid? eggProductionSystemId = null)
    {
        // Used for both queries below, so the finished documents also have their lines loaded for
        // the OriginDocumentLineId match.
        var includes = new[] { "Customer", "DocumentLines", "DocumentLines.Product", "DocumentLines.Product.ProductType", "DocumentLines.UOM" };

        // Fetch confirmed customer order documents (eggProductionSystemId is filtered in memory below)
        DocumentFilter ecFilter = new()
        {
            DocumentTypeId = DocumentType.ECId,
            DocumentStatusIds = [DocumentStatus.ConfirmedId],
            MinPromisedDeliveryDate = minPromisedDeliveryDate
        };
        // Only confirmed customer orders with a promised delivery date no earlier than the minimum
        // are fetched; the egg production system is not part of this filter.
        List<Document> orders = await documentService.GetAllAsync(null, ecFilter, includes, false);

        // Fetch finished order documents (EX type)
        DocumentFilter exFilter = new()
        {
            DocumentTypeId = DocumentType.EXId,
            DocumentStatusIds = [DocumentStatus.FinishedId]
        };
        // This filter has no date limit, so every finished document is fetched, whatever order it
        // delivered.
        List<Document> finishedOrderDocs = await documentService.GetAllAsync(null, exFilter, includes, false);

        // Order lines of the customer orders
        var orderLines = orders
            .SelectMany(doc => doc.DocumentLines.Select(line => new { Order = doc, Line = line }))
            .Where(x => x.Line.Id.HasValue);

        // If eggProductionSystemId is set, skip lines that don't match
        if (eggProductionSystemId.HasValue)
            orderLines = orderLines.Where(x => x.Line.Product.EggProductionSystemId == eggProductionSystemId);

        // Materialised once so the Contains check below does not re-run the orderLines query.
        // Lines without an Id were already dropped, so the null-forgiving Value cannot throw here.
        var lineIds = orderLines.Select(x => x.Line.Id!.Value).ToList();

        // Lines of finished order documents that originate from the order lines
        var deliveredLines = finishedOrderDocs
            .SelectMany(doc => doc.DocumentLines.Select(line => new { Order = doc, Line = line }))
            .Where(x => x.Line.OriginDocumentLineId.HasValue && lineIds.Contains(x.Line.OriginDocumentLineId.Value));

        // Subtract the delivered quantities from each order line
        foreach (var orderLine in orderLines)
        {
            // deliveredLines is a deferred query, so it is enumerated again for each order line.
            // Example: an order line with quantity 100 and two finished lines pointing to it with
            // 30 and 70 ends at 0.
            var deliveredQty = deliveredLines
                .Where(d => d.Line.OriginDocumentLineId == orderLine.Line.Id)
                .Sum(d => d.Line.Quantity);
            // Changes the Quantity of the loaded order line itself, so the returned documents
            // carry the remaining quantity and not the ordered one. Lines removed by the
            // production-system filter are never reduced.
            orderLine.Line.Quantity -= deliveredQty;
        }

        // Nothing is materialised before this ToList, which is why the foreach above could run the
        // query: the anonymous wrappers are rebuilt on each pass, but they point to the same line
        // objects, so the subtraction persists. Lines that reach zero or below are removed here.
        orderLines = orderLines.Where(x => x.Line.Quantity > 0).ToList();

        // Return a list of unique customer order documents containing unsent lines
        return [.. orderLines
            .GroupBy(x => x.Order.Id)
            .Select(g => g.First().Order)
            .Where(doc => doc != null)];
    }

    /// <summary>
    /// The handling unit type is fixed by the caller, and the document's OperationType decides
    /// which identifier scheme is used; any other value than Outgoing takes the series-based
    /// branch.
    /// </summary>
    public static async Task<Result<HandlingUnit>> TryCreateHandlingUnitAsync(DocumentModel documentModel,
        Company company, Guid palletHandlingUnitTypeId, ISequenceCounterService sequenceCounterService,
        IHandlingUnitService handlingUnitService)
    {
        // Any exception from the counter or the save is turned into a failed Result with its
        // message, so the caller shows the real cause instead of catching the exception.
        try
        {
            // Determine if document is outgoing
            bool isOutgoing = documentModel.DocumentType.OperationType == OperationType.Outgoing;

            // Outgoing documents get a GS1 SSCC, which needs the company's GS1 prefix; a blank
            // prefix returns Fail before any counter is allocated.
            if (isOutgoing)
            {
                // Create SSCC for outgoing documents
                if (string.IsNullOrWhiteSpace(company.GS1Prefix))
                    return Result<HandlingUnit>.Fail("O prefixo GS1 da empresa não está definido.");

                // The extension digit is always 0 here and is passed to the allocator as well, so
                // that numbering is kept per prefix and extension digit.
                int extensionDigit = 0;
                long counter = await sequenceCounterService.AllocateNextSsccNumberAsync(company.GS1Prefix, extensionDigit);
                // An SSCC has 18 digits, and these 17 come before the check digit: 1 extension
                // digit, the prefix, then the zero-padded counter.
                int totalDigits = 17;
                // The counter gets whatever width is left. Example: a 7-digit prefix gives "D9",
                // so 1 + 7 + 9 = 17 digits.
                string paddingFormat = $"D{totalDigits - 1 - company.GS1Prefix.Length}";
                string baseSscc = $"{extensionDigit}{company.GS1Prefix}{counter.ToString(paddingFormat)}";
                // Appends the GS1 check digit computed over the 17 base digits, which makes the
                // full 18-digit SSCC.
                string checkDigit = GtinUtil.CalculateCheckDigit(baseSscc);
                string fullSscc = baseSscc + checkDigit;

                // The counter is stored as an int, and the SSCC string alone carries the prefix
                // and extension digit; Date, Series and LocationCode are not set in this branch.
                HandlingUnit handlingUnit = new HandlingUnit
                {
                    HandlingUnitTypeId = palletHandlingUnitTypeId,
                    Counter = (int)counter,
                    HandlingUnitIdentifier = fullSscc,
                    HandlingUnitIdentifierScheme = HandlingUnitIdentifierScheme.Sscc
                };

                // Reloaded by id with PackSpec included, so the caller gets the stored entity
                // rather than the object built above.
                Guid id = await handlingUnitService.SaveAsync(handlingUnit);
                handlingUnit = await handlingUnitService.FindByIdAsync(id, ["PackSpec"]);
                return Result<HandlingUnit>.Success(handlingUnit);
            }
            else
            {
                // Create LPN for incoming documents
                if (documentModel.Series is null)
                    return Result<HandlingUnit>.Fail("A serie do documento não está definida.");

                // Both Series and DestinationLocation feed the counter allocation and the
                // identifier, so either one missing returns Fail before a number is allocated.
                if (documentModel.DestinationLocation is null)
                    return Result<HandlingUnit>.Fail("O local de destino não está definido.");

                // Counter values are allocated per series, destination location and document date.
                long counter = await sequenceCounterService.AllocateNextLpnNumberAsync(documentModel.Series, documentModel.DestinationLocation, documentModel.Date);

                HandlingUnit handlingUnit = new HandlingUnit
                {
                    HandlingUnitTypeId = palletHandlingUnitTypeId,
                    Counter = (int)counter,
                    Date = documentModel.Date,
                    LocationCode = documentModel.DestinationLocation.Code,            // Used in HandlingUnitIdentifier
                    Series = documentModel.Series,
                    SeriesCode = documentModel.Series.Code
                };

                // The identifier joins series code, location code, the date as yyMMdd and the
                // counter padded to at least four digits. Example: series "A", location "L1" and
                // counter 7 give "AL1", then six date digits, then "0007"; a counter above 9999
                // simply adds more digits.
                handlingUnit.HandlingUnitIdentifier = handlingUnit.SeriesCode +
                    handlingUnit.LocationCode +
                    handlingUnit.Date.ToString("yyMMdd") +
                    handlingUnit.Counter.ToString("D4");

                // Saved and then reloaded with PackSpec, the same as in the outgoing branch.
                Guid id = await handlingUnitService.SaveAsync(handlingUnit);
                handlingUnit = await handlingUnitService.FindByIdAsync(id, ["PackSpec"]);
                return Result<HandlingUnit>.Success(handlingUnit);
            }
        }
        catch (Exception exception)
        {
            // Only the exception message is kept, and the stack trace is lost.
            return Result<HandlingUnit>.Fail(exception.Message);
        }
    }

    /// <summary>
    /// Reuses the first Component line for the same product id. In that case orderedQuantity is
    /// ignored and the existing line is returned unchanged.
    /// </summary>
    public static DocumentLineModel GetOrCreateComponentLine(DocumentModel document, Product product, decimal orderedQuantity)
    {
        // Lines with a null Product fail the match because their id compares as null.
        DocumentLineModel? line = document.DocumentLines
            .Where(dl => dl.DocumentLineType == DocumentLineType.Component)
            .FirstOrDefault(cl => cl.Product?.Id == product.Id);

        if (line is null)
        {
            // A new component line starts with the requested ordered quantity and zero actual
            // quantity; only a new line is added to the document.
            line = new DocumentLineModel(new DocumentLine
            {
                Product = product,
                ProductId = product.Id,
                DocumentLineType = DocumentLineType.Component,
                OrderedQuantity = orderedQuantity,
                Quantity = 0             // for LE or LS documents 
            });

            // Needs product.UOM to be set and to be among the new line's UomOptions, otherwise
            // First throws InvalidOperationException.
            UomOption uomOption = line.UomOptions.First(u => u.Uom.Id == product.UOM.Id);
            line.SelectedUomOption = uomOption;

            document.DocumentLines.Add(line);
        }

        return line;
    }

    /// <summary>
    /// A finished product line is identified by five values together: line type, product, BOM,
    /// chosen unit and packaging. Changing any one of them creates a separate line.
    /// </summary>
    public static DocumentLineModel GetOrCreateFinishedProductLine(DocumentModel productionBatchDocument,
        Product product, BOM bom, ProductPackaging? productPackaging)
    {
        // Checked first because the product's unit is the default unit for the line.
        if (product.UOM is null)
        {
            throw new Exception($"{nameof(GetOrCreateFinishedProductLine)} - product.UOM is null");
        }

        // The product's unit id must be non-null, or reading Value throws; a packaging given with
        // its own unit then replaces it.
        Guid uomId = product.UOM.Id!.Value;
        // Example: with a packaging whose UOMId differs from the product unit, the line is matched
        // and created in the packaging's unit.
        if (productPackaging is not null)
        {
            if (!productPackaging.UOMId.HasValue)
            {
                throw new Exception($"{nameof(GetOrCreateFinishedProductLine)} - productPackaging.UOMId is null");
            }

            uomId = productPackaging.UOMId.Value;
        }

        // The packaging comparison also applies when productPackaging is null:
        // productPackaging?.Id is then null, so only lines whose ProductPackagingId is null match.
        DocumentLineModel? line = productionBatchDocument.DocumentLines
            .FirstOrDefault(dl => dl.DocumentLineType == DocumentLineType.FinishedProduct &&
                                  dl.ProductId == product.Id &&
                                  dl.BOMId == bom.Id &&
                                  dl.UOMId == uomId &&
                                  dl.ProductPackagingId == productPackaging?.Id);

        if (line is null)
        {
            // Only navigation objects and a zero quantity are set, and the unit is chosen below
            // through SelectedUomOption.
            line = new DocumentLineModel(new DocumentLine
            {
                DocumentLineType = DocumentLineType.FinishedProduct,
                Product = product,
                BOM = bom,
                ProductPackaging = productPackaging,
                Quantity = 0                 // for LE or LS documents 
            });

            Console.WriteLine($"uomId: {uomId}");
            foreach (var uo in line.UomOptions)
            {
                Console.WriteLine($"uo.Uom.Id: {uo.Uom.Id}");
            }
            // Throws if none of the line's unit options has the chosen unit id, for example when
            // the packaging's unit is not offered for the product.
            UomOption uomOption = line.UomOptions.FirstOrDefault(u => u.Uom.Id == uomId) ?? throw new Exception($"{nameof(GetOrCreateFinishedProductLine)} - uomOption is null");
            line.SelectedUomOption = uomOption;

            // The line is added only after its unit is selected, so a throw above leaves the
            // document's lines unchanged.
            productionBatchDocument.DocumentLines.Add(line);
        }

        return line;
    }

}
