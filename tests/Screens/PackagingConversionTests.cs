using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Client.Processors;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Tests.Server;
using static Tests.Server.StandInServerFixture;

namespace Tests.Screens;

/// <summary>The packaging-conversion (CE) editor's jobs, as its view model drives the services.</summary>
public class PackagingConversionTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    private static readonly Guid CartonProductId = new("00000000-0000-0000-0010-000000000005");
    private static readonly Guid SeparatorProductId = new("00000000-0000-0000-0010-000000000007");
    /// <summary>
    /// Lease duration passed to every acquire and renew call below.
    /// </summary>
    private static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(30);

    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    /// <summary>
    /// Picks one status from those mapped to the CE document type, such as the initial one or the
    /// finished one.
    /// </summary>
    private async Task<DocumentStatus> StatusAsync(Func<DocumentTypeDocumentStatusMapping, bool> which) =>
        (await Get<IDocumentTypeDocumentStatusMappingService>().GetByDocumentTypeIdAsync(DocumentType.CEId, ["DocumentStatus"])).First(which).DocumentStatus!;

    /// <summary>
    /// Each call creates a new pallet through the sequence counter service, so consecutive pallets
    /// get consecutive counters, as the first test checks.
    /// </summary>
    private async Task<HandlingUnit> NewPalletAsync(DocumentModel model) =>
        (await DocumentUtil.TryCreateHandlingUnitAsync(model, await Get<ICompanyService>().GetAsync(), PalletTypeId,
            Get<ISequenceCounterService>(), Get<IHandlingUnitService>())).Value!;

    /// <summary>
    /// A new conversion as the editor builds it: Apply with the carton's BOM, Add stock of 10 separators to the
    /// component line, Palletise onto a new pallet, and the destination stamped by Save.
    /// </summary>
    private async Task<(DocumentModel Model, HandlingUnit Pallet)> NewPackedConversionAsync()
    {
        var model = new DocumentModel
        {
            Date = DateTime.Today,
            DestinationLocation = await Get<ILocationService>().FindByIdAsync(FinishedGoodsWarehouseId),
            DocumentStatus = await StatusAsync(m => m.IsInitial),
            DocumentType = (await Get<IDocumentTypeService>().GetAllAsync(null, null, null, false)).First(t => t.Code == "CE"),
            Series = await Get<ISeriesService>().FindByIdAsync(SeriesAId),
            DestinationProduct = await Get<IProductService>().FindByIdAsync(CartonProductId, ProductUtil.ProductionRunIncludes),
        };
        // The carton, loaded with ProductionRunIncludes, has exactly one BOM.
        var bom = Assert.Single(model.DestinationProduct!.BOMs);
        DocumentUtil.GetOrCreateFinishedProductLine(model, model.DestinationProduct, bom, null);
        // The component line is created in its product's base unit, which the allocation below
        // takes as its own unit.
        var line = DocumentUtil.GetOrCreateComponentLine(model, bom.Lines[0].Product!, bom.Lines[0].ProductQuantity * 12);

        // The separator has a single stock level before the conversion, and its location and lot
        // become the allocation's origin.
        var stock = Assert.Single(await Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { ProductIds = [SeparatorProductId] }, false, true));
        var separator = await Get<IProductService>().FindByIdAsync(SeparatorProductId, ProductUtil.MinimalIncludes);
        var allocation = new DocumentLineAllocationModel
        {
            OriginLocation = stock.Location,
            Product = new ProductModel(separator!),
            Lot = stock.Lot,
            Quantity = 10,
            SelectedUomOption = line.SelectedUomOption,
        };
        line.DocumentLineAllocations.Add(allocation);
        // Because the allocation uses the line's own unit, RecalculateQuantity sets the line
        // quantity to 10.
        line.RecalculateQuantity();

        var pallet = await NewPalletAsync(model);
        allocation.DestinationHandlingUnit = pallet;
        // The destination location copies the document's, which the editor's Save would otherwise
        // stamp.
        allocation.DestinationLocation = model.DestinationLocation;
        return (model, pallet);
    }

    [Fact]
    public async Task Finished_conversion_takes_the_allocated_stock_onto_its_new_pallet_and_leaves_the_open_list()
    {
        var documents = Get<IDocumentService>();
        var (model, pallet) = await NewPackedConversionAsync();
        Assert.StartsWith("05601234", pallet.HandlingUnitIdentifier);
        // A second pallet takes the counter one above the first.
        Assert.Equal(pallet.Counter + 1, (await NewPalletAsync(model)).Counter);

        // The first save keeps the initial status, so the document is listed among open CE
        // documents.
        var id = await documents.SaveDocumentAsync(model.GetEntity());
        var open = new DocumentFilter { DocumentTypeId = DocumentType.CEId, DocumentStatusIds = [DocumentStatus.OpenId] };
        var listed = Assert.Single(await documents.GetAllAsync(null, open, DocumentUtil.DocumentEXIncludes), d => d.Id == id);
        Assert.StartsWith("CE.A.", listed.Barcode);
        // Barcode lookup is not case-sensitive: the lowercased barcode still finds the document.
        Assert.Equal(id, (await documents.FindByBarcodeAsync(listed.Barcode!.ToLowerInvariant()))!.Id);

        // Save and finish: the reloaded document with the finished status.
        var reloaded = new DocumentModel((await documents.FindByIdAsync(id, DocumentUtil.DocumentRMIncludes))!).GetEntity();
        reloaded.DocumentStatus = await StatusAsync(m => m.DocumentStatus!.Code == "finished");
        // The status object and its id are both set on the entity, and the save then carries the
        // finished status.
        reloaded.DocumentStatusId = reloaded.DocumentStatus.Id;
        await documents.SaveDocumentAsync(reloaded);

        var levels = await Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { ProductIds = [SeparatorProductId] }, false, false);
        // Finishing takes the 10 allocated separators from their raw-egg level, which now shows
        // 90.
        Assert.Equal(90m, levels.Single(l => l.LocationId == RawEggWarehouseId).Quantity);
        var packed = levels.Single(l => l.HandlingUnitId == pallet.Id);
        // The packed level sits on the new pallet in the finished-goods warehouse with the 10
        // allocated separators.
        Assert.Equal((FinishedGoodsWarehouseId, 10m), (packed.LocationId!.Value, packed.Quantity));
        // With the finished status, the document no longer matches the open filter.
        Assert.DoesNotContain(await documents.GetAllAsync(null, open, DocumentUtil.DocumentEXIncludes), d => d.Id == id);
    }

    [Fact]
    public async Task Conversion_leased_by_another_terminal_stays_locked_through_its_save_until_released()
    {
        var leases = Get<IDocumentLeaseStore>();
        var id = await Get<IDocumentService>().SaveDocumentAsync((await NewPackedConversionAsync()).Model.GetEntity());
        // A second client connection stands for the other terminal; its lease store is separate
        // from this one's.
        var other = await server.ConnectAsync();
        var otherLeases = other.GetRequiredService<IDocumentLeaseStore>();
        var otherTerminalId = Guid.NewGuid();
        // AcquireAsync returns the lease, or null when another terminal holds it, as the lines
        // below show.
        var held = (await otherLeases.AcquireAsync(id, otherTerminalId, LeaseTime))!;

        // Opening it here finds the other session's lease (read-only) and gets none of its own.
        Assert.Equal(otherTerminalId, (await leases.FindByDocumentIdAsync(id))!.TerminalId);
        // Acquiring for this client's TerminalId gives null while the other terminal holds the
        // lease.
        Assert.Null(await leases.AcquireAsync(id, TerminalId, LeaseTime));

        // The holder saves and reloads: its editor takes the same lease again.
        var otherDocuments = other.GetRequiredService<IDocumentService>();
        await otherDocuments.SaveDocumentAsync((await otherDocuments.FindByIdAsync(id, DocumentUtil.DocumentRMIncludes))!);
        // Saving did not release the lease: acquiring again from the same terminal returns the
        // same session.
        Assert.Equal(held.SessionId, (await otherLeases.AcquireAsync(id, otherTerminalId, LeaseTime))!.SessionId);
        Assert.Null(await leases.AcquireAsync(id, TerminalId, LeaseTime));

        // Closing the holder's editor releases it: renewal there fails, and this terminal takes it.
        await otherLeases.ReleaseAsync(held);
        // Renewing a released lease returns null.
        Assert.Null(await otherLeases.RenewAsync(held, LeaseTime));
        Assert.Equal(TerminalId, (await leases.AcquireAsync(id, TerminalId, LeaseTime))!.TerminalId);
    }

    [Fact]
    public async Task Scanned_codes_name_the_pallet_product_and_lot_that_the_allocation_dialogs_match()
    {
        var processor = Get<BarcodeProcessor>();
        await processor.InitializeAsync();

        // The parenthesised form gives the carton product and lot L42, and the lot match compares
        // by Code.
        var item = processor.Read("(01)05601234000017(10)L42");
        Assert.Equal((CartonProductId, "L42"), (item.Product!.Id!.Value, item.LotCode));
        Assert.True(item.Matches(new Lot { Code = "L42" }));
        // A code without parentheses is read as well and names the same carton product.
        Assert.Equal(CartonProductId, processor.Read("011560123400001410L42").Product!.Id);
        // A code beginning with 00 matches the handling unit whose identifier is the rest of it.
        Assert.True(processor.Read("00056012340000000018").Matches(new HandlingUnit { HandlingUnitIdentifier = "056012340000000018" }));
        var lpn = processor.Read("AA12501060001");
        // The seeded pallet's identifier names no product or lot, yet it still matches its
        // handling unit.
        Assert.Equal((null, null), (lpn.Product, lpn.LotCode));
        Assert.True(lpn.Matches(new HandlingUnit { HandlingUnitIdentifier = "AA12501060001" }));
    }
}
