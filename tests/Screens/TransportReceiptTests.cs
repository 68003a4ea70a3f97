/*
 * Tests the receipt of transport documents. A finished GR puts a pallet and lot into the raw egg
 * warehouse. A GT then moves it in transit to the north warehouse, and finishing the GT, found by
 * its barcode, makes the stock count at the destination. A second test pushes a document that
 * carries its own id, number and barcode through SyncManyAsync and reads it back by that barcode.
 * Pallet stock is measured by handling unit identifier at a single location.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Tests.Server;

namespace Tests.Screens;

/// <summary>Transport receipt (issue 13): a GT in transit received by its barcode, and a document of another system integrated.</summary>
public class TransportReceiptTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    private static readonly Guid GRTypeId = new("00000000-0000-0000-0001-000000000005");
    private static readonly Guid GTTypeId = new("00000000-0000-0000-0001-000000000006");
    private static readonly Guid InTransitId = new("00000000-0000-0000-0002-000000000005");
    private static readonly Guid SeriesAId = new("00000000-0000-0000-0008-000000000001");
    private static readonly Guid RawEggProductId = new("00000000-0000-0000-0010-000000000001");
    private static readonly Guid PavilionId = new("00000000-0000-0000-0009-000000000002");
    private static readonly Guid RawEggWarehouseId = new("00000000-0000-0000-0009-000000000004");
    private static readonly Guid NorthWarehouseId = new("00000000-0000-0000-0009-00000000000b");
    private static readonly Guid PalletTypeId = new("00000000-0000-0000-0005-000000000001");

    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    /// <summary>
    /// Builds a one-line raw egg document in series A; the line quantity is copied from the
    /// allocation, so line and allocation always agree.
    /// </summary>
    private static Document Document(Guid typeId, Guid statusId, Guid originId, Guid destinationId, DocumentLineAllocation allocation) => new()
    {
        DocumentTypeId = typeId, DocumentStatusId = statusId, SeriesId = SeriesAId, Date = DateTime.Today,
        OriginLocationId = originId, DestinationLocationId = destinationId,
        DocumentLines = [new DocumentLine { LineNumber = 1, ProductId = RawEggProductId, Quantity = allocation.Quantity, DocumentLineAllocations = [allocation] }],
    };

    /// <summary>
    /// Sums the stock rows at a location whose handling unit has the given identifier; rows with no
    /// handling unit give null and are skipped.
    /// </summary>
    private async Task<decimal> PalletStockAt(Guid locationId, string pallet) =>
        (await Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { LocationIds = [locationId] }, true, true))
            .Where(l => l.HandlingUnit?.HandlingUnitIdentifier == pallet).Sum(l => l.Quantity);

    [Fact]
    public async Task GT_in_transit_is_received_by_its_barcode_and_its_stock_counts_at_the_destination()
    {
        var documents = Get<IDocumentService>();
        // The pallet and lot get ids up front so that the GT allocation can refer to them by id
        // after the GR has created them.
        var pallet = new HandlingUnit { Id = Guid.NewGuid(), HandlingUnitIdentifier = "GT-PALLET", HandlingUnitTypeId = PalletTypeId };
        var lot = new Lot { Id = Guid.NewGuid(), Code = "GT-LOT", ProductId = RawEggProductId };
        await documents.SaveDocumentAsync(Document(GRTypeId, DocumentStatus.FinishedId, PavilionId, RawEggWarehouseId,
            new DocumentLineAllocation { ProductId = RawEggProductId, Quantity = 360, Lot = lot, DestinationHandlingUnit = pallet }));
        // Origin and destination handling units are the same pallet, so the whole pallet moves.
        var gtId = await documents.SaveDocumentAsync(Document(GTTypeId, InTransitId, RawEggWarehouseId, NorthWarehouseId,
            new DocumentLineAllocation { ProductId = RawEggProductId, Quantity = 360, LotId = lot.Id, OriginHandlingUnitId = pallet.Id, DestinationHandlingUnitId = pallet.Id }));
        var barcode = (await documents.FindByIdAsync(gtId))!.Barcode!;
        // While the GT is in transit, the pallet counts 0 at the origin and 0 at the destination.
        Assert.Equal((0m, 0m), (await PalletStockAt(RawEggWarehouseId, "GT-PALLET"), await PalletStockAt(NorthWarehouseId, "GT-PALLET")));

        // The lookup uses the lower-cased barcode, so finding the GT shows that case does not
        // matter.
        var found = (await documents.FindByBarcodeAsync(barcode.ToLowerInvariant()))!;
        Assert.Equal(("GT", "in_transit"), (found.DocumentType!.Code, found.DocumentStatus!.Code));
        // Only the status is changed; the document is not saved again.
        await documents.SetDocumentStatusAsync(found.Id!.Value, DocumentStatus.FinishedId);

        Assert.Equal("finished", (await documents.FindByBarcodeAsync(barcode))!.DocumentStatus!.Code);
        // After finishing, all 360 count at the destination.
        Assert.Equal(360m, await PalletStockAt(NorthWarehouseId, "GT-PALLET"));
        Assert.Null(await documents.FindByBarcodeAsync("GT.A.99999"));
    }

    [Fact]
    public async Task Document_of_another_system_is_integrated_with_its_number_and_barcode()
    {
        var document = Document(GTTypeId, InTransitId, RawEggWarehouseId, NorthWarehouseId, new DocumentLineAllocation { ProductId = RawEggProductId, Quantity = 10 });
        (document.Id, document.Number, document.Barcode) = (Guid.NewGuid(), 777, "GT.B.777");

        await Get<IDocumentService>().SyncManyAsync([document]);

        var integrated = (await Get<IDocumentService>().FindByBarcodeAsync("GT.B.777"))!;
        // The integrated document keeps the given id, the number 777 and its in-transit status.
        Assert.Equal((document.Id, 777, "in_transit"), (integrated.Id, integrated.Number, integrated.DocumentStatus!.Code));
    }
}
