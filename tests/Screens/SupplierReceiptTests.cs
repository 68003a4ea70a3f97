/*
 * Drives supplier receipt flows end to end through services resolved from a connected client. An
 * RF delivery note is saved, and an RM receipt is built from it and held under a lease while open.
 * The receipt is then finished and checked for stock, barcode and the quantity fulfilled against
 * the RF line. A second test saves an already finished two-line RM; others check that an RF line
 * loads its packaging and product type, and how barcode text is looked up. Stock is read as a sum
 * for one location and product, and compared with a snapshot taken before the save, because the
 * server is shared by every test in the class.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Tests.Server;

namespace Tests.Screens;

/// <summary>Supplier receipt (RM documents made blank or from a delivery note) and eggs receipt, against the stand-in.</summary>
public class SupplierReceiptTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    /// <summary>
    /// Fixed ids that the documents below refer to without creating them, so the server must
    /// already know each of them.
    /// </summary>
    private static readonly Guid SupplierId = new("00000000-0000-0000-0013-000000000001");
    private static readonly Guid PalletProductId = new("00000000-0000-0000-0010-000000000006");
    private static readonly Guid UnitUomId = new("00000000-0000-0000-0006-000000000001");
    private static readonly Guid MaterialsWarehouseId = new("00000000-0000-0000-0009-000000000006");

    /// <summary>
    /// Resolves a service from the shared client's provider; GetRequiredService throws if the
    /// client runtime has no registration for T.
    /// </summary>
    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    /// <summary>
    /// Sums the quantities of all stock level rows returned for one location and product, so rows
    /// split by lot or handling unit count as one total.
    /// </summary>
    private async Task<decimal> StockAsync(Guid locationId, Guid productId) =>
        (await Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { LocationIds = [locationId], ProductIds = [productId] }, true, true))
        .Sum(l => l.Quantity);

    [Fact]
    public async Task Receipt_from_a_delivery_note_saved_then_finished_raises_stock_and_counts_as_received()
    {
        var documents = Get<IDocumentService>();
        // The RF is saved as confirmed with 40 units; its id becomes the origin that the RM line
        // points back to.
        var rfId = await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = DocumentType.RFId, DocumentStatusId = DocumentStatus.ConfirmedId, SeriesId = StandInServerFixture.SeriesAId,
            Date = DateTime.Today, SupplierId = SupplierId,
            DocumentLines = [new DocumentLine { LineNumber = 1, ProductId = PalletProductId, UOMId = UnitUomId, Quantity = 40 }],
        });
        // Reloaded with the RF includes so the line carries the server-side Id and the Product
        // that the RM line copies.
        var rf = (await documents.FindByIdAsync(rfId, DocumentUtil.DocumentRFIncludes))!;
        var rfLine = rf.DocumentLines.Single();
        // Snapshot taken before the RM exists; later checks compare against it instead of an
        // absolute total.
        var stockBefore = await StockAsync(MaterialsWarehouseId, PalletProductId);

        // As the RM editor builds it from the RF: the supplier, one line per RF line linked to it, one allocation with the lot.
        var rmId = await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = DocumentType.RMId, DocumentStatusId = DocumentStatus.OpenId, SeriesId = StandInServerFixture.SeriesAId,
            Date = DateTime.Today, SupplierId = rf.SupplierId, DestinationLocationId = MaterialsWarehouseId,
            DocumentLines = [new DocumentLine
            {
                // Receives 30 of the 40 ordered, so once finished the RF line counts 30 as
                // fulfilled, not its full quantity.
                LineNumber = 1, Product = rfLine.Product, UOMId = rfLine.UOMId, Quantity = 30, OrderedQuantity = 40,
                OriginDocumentId = rfId, OriginDocumentLineId = rfLine.Id,
                DocumentLineAllocations = [new DocumentLineAllocation
                {
                    // The allocation quantity matches the line's 30, and the lot is created
                    // together with the receipt.
                    ProductId = PalletProductId, UOMId = UnitUomId, Quantity = 30, DestinationLocationId = MaterialsWarehouseId,
                    Lot = new Lot { Code = "LRM1", ProductId = PalletProductId, SeriesId = StandInServerFixture.SeriesAId },
                }],
            }],
        });

        // Open: listed with its lease, nothing received yet.
        var lease = await Get<IDocumentLeaseStore>().AcquireAsync(rmId, StandInServerFixture.TerminalId, TimeSpan.FromSeconds(30));
        // Filters on RM type and Open status only, so the new receipt must appear among any other
        // open receipts.
        var open = await documents.GetAllAsync(null, new DocumentFilter { DocumentTypeId = DocumentType.RMId, DocumentStatusIds = [DocumentStatus.OpenId] }, DocumentUtil.DocumentRMIncludes, false);
        Assert.Contains(open, d => d.Id == rmId);
        Assert.Contains(await Get<IDocumentLeaseStore>().GetActiveAsync(), l => l.DocumentId == rmId);
        // An open RM does not move stock yet: the level still equals the snapshot.
        Assert.Equal(stockBefore, await StockAsync(MaterialsWarehouseId, PalletProductId));
        // Fulfilled quantities are keyed by origin line id, and an open receipt contributes 0 to
        // its RF line.
        Assert.Equal(0, (await documents.GetFulfilledQuantitiesAsync([rfId]))[rfLine.Id!.Value]);

        // Finish the reloaded receipt, as Gravar e Finalizar does.
        var rm = (await documents.FindByIdAsync(rmId, DocumentUtil.DocumentRMIncludes))!;
        // The loaded DocumentStatus object is cleared so the save sees only the new Finished id
        // and not the Open status object loaded with the receipt.
        rm.DocumentStatusId = DocumentStatus.FinishedId;
        rm.DocumentStatus = null;
        // Saving an existing document returns its same id rather than a new one.
        Assert.Equal(rmId, await documents.SaveDocumentAsync(rm));
        // Released only after the save, so the receipt stays held by this terminal while it is
        // finished.
        await Get<IDocumentLeaseStore>().ReleaseAsync(lease!);

        var finished = (await documents.FindByIdAsync(rmId, DocumentUtil.DocumentRMIncludes))!;
        // The barcode joins type code, series code and number with dots; for example, number 12 in
        // series A gives RM.A.12.
        Assert.Equal($"RM.A.{finished.Number}", finished.Barcode);
        // The link to the RF line survives the finishing save and reload.
        Assert.Equal(rfLine.Id, finished.DocumentLines.Single().OriginDocumentLineId);
        Assert.Equal("LRM1", finished.DocumentLines.Single().DocumentLineAllocations.Single().Lot!.Code);
        // Finishing adds the allocation's 30 to the materials warehouse: the snapshot plus 30.
        Assert.Equal(stockBefore + 30, await StockAsync(MaterialsWarehouseId, PalletProductId));
        // The RF line now shows 30 received of its 40 ordered.
        Assert.Equal(30, (await documents.GetFulfilledQuantitiesAsync([rfId]))[rfLine.Id!.Value]);
    }

    [Fact]
    public async Task Eggs_receipt_with_two_lines_keeps_its_reference_and_raises_the_destination_stock()
    {
        var documents = Get<IDocumentService>();
        var destinationId = StandInServerFixture.NorthWarehouseId;
        // Snapshot for the destination before the receipt, so the check below is a difference.
        var stockBefore = await StockAsync(destinationId, StandInServerFixture.RawEggProductId);

        // As EggReceiptViewModel.Save builds it.
        var id = await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = DocumentType.RMId, DocumentStatusId = DocumentStatus.FinishedId, SeriesId = StandInServerFixture.SeriesAId,
            Date = DateTime.Today, SupplierId = SupplierId, DestinationLocationId = destinationId, SupplierDocumentReference = "GR-2025/17",
            DocumentLines =
            [
                new DocumentLine { LineNumber = 1, ProductId = StandInServerFixture.RawEggProductId, UOMId = UnitUomId, Quantity = 360 },
                new DocumentLine { LineNumber = 2, ProductId = StandInServerFixture.RawEggProductId, UOMId = UnitUomId, Quantity = 90 },
            ],
        });

        // Saved directly as finished, so stock moves on the first save, with no open stage and no
        // lease.
        var saved = (await documents.FindByIdAsync(id, DocumentUtil.DocumentRMIncludes))!;
        Assert.Equal("GR-2025/17", saved.SupplierDocumentReference);
        // The line numbers are sorted first, so the check does not depend on the order in which
        // the lines come back.
        Assert.Equal([1, 2], saved.DocumentLines.Select(l => l.LineNumber).Order());
        // Both lines are the same product at the same destination, so stock rises by 360 + 90 =
        // 450.
        Assert.Equal(stockBefore + 450, await StockAsync(destinationId, StandInServerFixture.RawEggProductId));
        // Only the date part of the last RM date in series A is compared, since the save used
        // DateTime.Today.
        Assert.Equal(DateTime.Today, (await documents.GetLastDateAsync(DocumentType.RMId, StandInServerFixture.SeriesAId))!.Value.Date);
    }

    [Fact]
    public async Task Delivery_note_preview_loads_the_packaging_of_a_packaged_egg_line()
    {
        var documents = Get<IDocumentService>();
        var rfId = await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = DocumentType.RFId, DocumentStatusId = DocumentStatus.ConfirmedId, SeriesId = StandInServerFixture.SeriesAId,
            Date = DateTime.Today, SupplierId = SupplierId,
            DocumentLines = [new DocumentLine { LineNumber = 1, ProductId = new("00000000-0000-0000-0010-000000000005"),
                ProductPackagingId = new("00000000-0000-0000-0012-000000000001"), UOMId = new("00000000-0000-0000-0006-000000000004"), Quantity = 5 }],
        });

        // As DocumentRFPreviewViewModel loads it: the packaging column shows for packagedegg lines.
        var line = (await documents.FindByIdAsync(rfId, DocumentUtil.DocumentRFIncludes))!.DocumentLines.Single();
        // ProductPackaging is read with ?. so a missing packaging yields a null GTIN and a failed
        // assertion, while Product and ProductType are taken as present.
        Assert.Equal(("packagedegg", "15601234000014"), (line.Product!.ProductType!.Code, line.ProductPackaging?.GTIN));
    }

    [Fact]
    public async Task Scanned_barcodes_find_receipts_by_full_text_and_nothing_for_unknown_ones()
    {
        var documents = Get<IDocumentService>();

        // The scan looks up the whole trimmed text; a non-"RM." prefix is refused before the lookup because the
        // server would hand back another kind of document.
        Assert.Equal(DocumentType.RMId, (await documents.FindByBarcodeAsync("rm.a.1"))!.DocumentTypeId);
        Assert.NotEqual(DocumentType.RMId, (await documents.FindByBarcodeAsync("GR.A.1"))!.DocumentTypeId);
        // A number with no saved document gives null rather than throwing.
        Assert.Null(await documents.FindByBarcodeAsync("RM.A.99999"));
    }
}
