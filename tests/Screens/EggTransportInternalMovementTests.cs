using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Shared.Common.Validators;
using Tests.Server;
using static Tests.Server.StandInServerFixture;

namespace Tests.Screens;

/// <summary>The GT of the egg transport and the MS of the internal movement, built as their view models build them.</summary>
public class EggTransportInternalMovementTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    /// <summary>
    /// The location that holds stock while a transport is on the road, as the GT test's last
    /// assertion shows.
    /// </summary>
    private static readonly Guid TransitId = new("00000000-0000-0000-0009-000000000009");
    private const string SeededPallet = "AA12501060001";

    /// <summary>
    /// Every service comes from the fixture's Client provider.
    /// </summary>
    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    private Task<List<HandlingUnit>> UnitsIn(Guid locationId) => Get<IInventoryService>().GetHandlingUnitsInLocationAsync(locationId, null);

    /// <summary>The available line a scan of <paramref name="lpn"/> picks, as InternalMovementViewModel.ProcessBarcode does.</summary>
    private static DocumentLine? LineOf(List<DocumentLine> lines, string lpn) =>
        lines.FirstOrDefault(l => l.DocumentLineAllocations.Any(a => a.DestinationHandlingUnit?.HandlingUnitIdentifier == lpn));

    [Fact]
    public async Task Saved_GT_takes_the_pallet_out_of_the_origin_into_transit()
    {
        var inventory = Get<IInventoryService>();
        var documents = Get<IDocumentService>();
        var rawEgg = (await Get<IProductTypeService>().GetAllAsync()).First(p => p.Code == "rawegg");
        // Single fails the test if the seeded pallet is missing from the warehouse or is listed
        // twice.
        var pallet = (await inventory.GetHandlingUnitsInLocationAsync(RawEggWarehouseId, rawEgg.Id)).Single(h => h.HandlingUnitIdentifier == SeededPallet);
        // Only levels with stock available count. The pallet must have exactly one such level,
        // whose product, unit, lot, quantity and handling unit feed the document below.
        var level = Assert.Single(await inventory.GetStockLevelsAsync(new InventoryFilter { HandlingUnitId = pallet.Id }, true, true), l => l.Available > 0);
        var product = await Get<IProductService>().FindByIdAsync(level.ProductId!.Value, ProductUtil.MinimalIncludes);
        // This factor converts the level's unit into the product's base unit. A unit not listed on
        // the product counts as factor 1, and the cast to long drops any fractional part.
        var factor = (long)(product!.ProductUoms.FirstOrDefault(x => x.UOMId == level.UOM!.Id)?.ToBaseFactor ?? 1.0M);
        var origin = await Get<ILocationService>().FindByIdAsync(RawEggWarehouseId);
        var destination = await Get<ILocationService>().FindByIdAsync(NorthWarehouseId);
        var driver = (await Get<IDriverService>().GetAllAsync()).First();
        var document = new Document
        {
            Series = await Get<ISeriesService>().FindByIdAsync(SeriesAId),
            DocumentType = (await Get<IDocumentTypeService>().GetAllAsync()).First(d => d.Code == "GT"),
            DocumentStatus = (await Get<IDocumentStatusService>().GetAllAsync()).First(s => s.Code == "in_transit"),
            Date = DateTime.Now,
            DispatchDate = DateTime.Now,
            OriginLocation = origin,
            DestinationLocation = destination,
            Driver = driver,
            Vehicle = (await Get<IVehicleService>().GetAllAsync()).First(v => v.Id == driver.VehicleId),
            CreatedByEmployeeId = driver.EmployeeId,
            DocumentLines = [new DocumentLine
            {
                LineNumber = 1, Product = product, UOM = level.UOM, UOMToMainNumerator = factor, UOMToMainDenominator = 1, Quantity = level.Quantity,
                DocumentLineAllocations = [new DocumentLineAllocation
                {
                    // The same pallet is both the origin and the destination handling unit, so the
                    // whole pallet moves rather than being split.
                    OriginLocation = origin, DestinationLocation = destination, Product = level.Product, Quantity = level.Quantity, Lot = level.Lot,
                    OriginHandlingUnit = level.HandlingUnit, DestinationHandlingUnit = level.HandlingUnit, UOM = level.UOM,
                    UOMToMainNumerator = factor, UOMToMainDenominator = 1,
                }],
            }],
        };
        // The built document must pass DocumentValidator on its own, with no service involved.
        Assert.True(new DocumentValidator().Validate(document).IsValid);

        // SaveDocumentAsync returns the new id, and the reload includes DocumentStatus so that its
        // Code can be read.
        var saved = await documents.FindByIdAsync(await documents.SaveDocumentAsync(document), ["DocumentStatus"]);

        // The barcode joins the type code, A and the number given on save; for example, number 7
        // gives GT.A.7.
        Assert.Equal(("in_transit", $"GT.A.{saved!.Number}"), (saved.DocumentStatus!.Code, saved.Barcode));
        Assert.DoesNotContain(await UnitsIn(RawEggWarehouseId), h => h.Id == pallet.Id);
        Assert.DoesNotContain(await UnitsIn(NorthWarehouseId), h => h.Id == pallet.Id);
        // With IncludeTransit, the pallet has exactly one level, at TransitId and with its full
        // original quantity.
        var inTransit = Assert.Single(await inventory.GetStockLevelsAsync(new InventoryFilter { HandlingUnitId = pallet.Id, IncludeTransit = true }, false, false));
        Assert.Equal((TransitId, level.Quantity), (inTransit.LocationId!.Value, inTransit.Quantity));
    }

    [Fact]
    public async Task Saved_MS_moves_the_scanned_units_and_a_unit_elsewhere_is_not_found_in_the_origin()
    {
        var documents = Get<IDocumentService>();
        var lines = Get<IDocumentLineService>();
        // Builds a stock-entry line whose single allocation creates a new pallet with the given
        // identifier and quantity.
        DocumentLine Entry(string lpn, decimal quantity) => new()
        {
            ProductId = RawEggProductId,
            Quantity = quantity,
            DocumentLineAllocations = [new DocumentLineAllocation
            {
                ProductId = RawEggProductId, Quantity = quantity,
                DestinationHandlingUnit = new HandlingUnit { HandlingUnitIdentifier = lpn, HandlingUnitTypeId = PalletTypeId },
            }],
        };
        // The entry is dated a minute before the movement saved below and is finished, so its
        // pallets count as stock in the finished-goods warehouse.
        await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = StockEntryTypeId, DocumentStatusId = DocumentStatus.FinishedId, SeriesId = SeriesAId, Date = DateTime.Now.AddMinutes(-1),
            OriginLocationId = PavilionId, DestinationLocationId = FinishedGoodsWarehouseId, DocumentLines = [Entry("IM-1", 360), Entry("IM-2", 180)],
        });
        // Available lines are those with stock still in the location; the seeded pallet is not in
        // this warehouse, so no line carries it.
        var available = await lines.GetAvailableInLocationAsync(FinishedGoodsWarehouseId);
        Assert.Null(LineOf(available, SeededPallet));
        var scanned = new[] { LineOf(available, "IM-1")!, LineOf(available, "IM-2")! };
        var msType = (await Get<IDocumentTypeService>().GetAllAsync()).First(d => d.Code == "MS");

        // The movement lines carry no allocations. Each one names its source line through
        // OriginDocumentLineId, and saving moves that line's pallets.
        var id = await documents.SaveDocumentAsync(new Document
        {
            SeriesId = SeriesAId, DocumentTypeId = msType.Id, DocumentStatusId = DocumentStatus.FinishedId, Date = DateTime.Now, DispatchDate = DateTime.Today,
            OriginLocationId = FinishedGoodsWarehouseId, DestinationLocationId = NorthWarehouseId,
            DocumentLines = scanned.Select(l => new DocumentLine
            {
                LineNumber = 1, OriginDocumentLineId = l.Id, ProductId = l.ProductId, UOMId = l.UOMId, Quantity = l.Quantity, DocumentLineAllocations = [],
            }).ToList(),
        });

        var saved = await documents.FindByIdAsync(id);
        Assert.Equal($"MS.A.{saved!.Number}", saved.Barcode);
        Assert.DoesNotContain(await UnitsIn(FinishedGoodsWarehouseId), h => h.HandlingUnitIdentifier.StartsWith("IM-"));
        // Order sorts the identifiers, so the comparison does not depend on the order in which
        // units come back.
        Assert.Equal(new[] { "IM-1", "IM-2" }, (await UnitsIn(NorthWarehouseId)).Select(h => h.HandlingUnitIdentifier).Where(i => i.StartsWith("IM-")).Order());
        var north = await Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { LocationIds = [NorthWarehouseId] }, false, false);
        // 360 + 180 = 540: the north levels of the two new pallets hold the full quantities that
        // were entered.
        Assert.Equal(540m, north.Where(l => scanned.SelectMany(s => s.DocumentLineAllocations).Any(a => a.DestinationHandlingUnitId == l.HandlingUnitId)).Sum(l => l.Quantity));
        // After the move, IM-1 no longer has an available line in the origin, while IM-2 now has
        // one in the north warehouse.
        Assert.Null(LineOf(await lines.GetAvailableInLocationAsync(FinishedGoodsWarehouseId), "IM-1"));
        Assert.NotNull(LineOf(await lines.GetAvailableInLocationAsync(NorthWarehouseId), "IM-2"));
    }
}
