/*
 * Tests the shipping document (EX) against its customer order (EC) through IDocumentService, the
 * document lease store and the inventory service. Shipment and Line build minimal one-line
 * documents for the raw egg product, sent from the finished-goods warehouse to the seeded
 * customer. The tests save shipments open or finished and read back fulfilled quantities, unsent
 * orders, stock, lists and leases, as the shipping screen and editor do. Barcode lookup and the
 * active-customer search are also checked.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Tests.Server;
using static Tests.Server.StandInServerFixture;

namespace Tests.Screens;

/// <summary>Shipping (EX) and its customer-order (EC) source, as the shipping screen and the EX editor use the server.</summary>
public class ShippingTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    private static readonly Guid CustomerId = new("00000000-0000-0000-0014-000000000001");

    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    /// <summary>
    /// Every shipment goes to the same customer from the finished-goods warehouse in series A; only
    /// the status and lines change.
    /// </summary>
    private static Document Shipment(Guid statusId, params DocumentLine[] lines) => new()
    {
        DocumentTypeId = DocumentType.EXId,
        DocumentStatusId = statusId,
        SeriesId = SeriesAId,
        Date = DateTime.Today,
        CustomerId = CustomerId,
        OriginLocationId = FinishedGoodsWarehouseId,
        DocumentLines = [.. lines],
    };

    /// <summary>
    /// LineNumber is always 1 because each document here has a single line. id lets a later save
    /// reuse the line, and originLineId ties it to an order line.
    /// </summary>
    private static DocumentLine Line(decimal quantity, Guid? id = null, Guid? originLineId = null) => new()
    {
        Id = id,
        LineNumber = 1,
        ProductId = RawEggProductId,
        Quantity = quantity,
        OriginDocumentLineId = originLineId,
    };

    [Fact]
    public async Task Shipments_from_an_order_count_as_delivered_and_take_stock_only_once_finished()
    {
        var documents = Get<IDocumentService>();
        var inventory = Get<IInventoryService>();
        // Sums all levels in the warehouse, whatever the product.
        async Task<decimal> Stock() => (await inventory.GetStockLevelsAsync(new InventoryFilter { LocationIds = [FinishedGoodsWarehouseId] }, false, false)).Sum(l => l.Quantity);
        // Gives the remaining quantity of the order's only line, or null once the order no longer
        // appears among the unsent orders.
        async Task<decimal?> Unsent(Guid orderId) => (await DocumentUtil.GetUnsentCustomerOrders(documents, DateTime.Today))
            .SingleOrDefault(d => d.Id == orderId)?.DocumentLines.Single().Quantity;

        // A finished entry of 30 units under lot SHIP-LOT gives the shipments stock to draw from.
        await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = StockEntryTypeId, DocumentStatusId = DocumentStatus.FinishedId, SeriesId = SeriesAId, Date = DateTime.Today,
            DestinationLocationId = FinishedGoodsWarehouseId,
            DocumentLines = [new DocumentLine { ProductId = RawEggProductId, Quantity = 30, DocumentLineAllocations =
                [new DocumentLineAllocation { ProductId = RawEggProductId, Quantity = 30, Lot = new Lot { Code = "SHIP-LOT", ProductId = RawEggProductId } }] }],
        });
        // The order line id is fixed up front so shipment lines can point at it and fulfilled
        // quantities can be looked up by it.
        var orderLineId = Guid.NewGuid();
        var orderId = await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = DocumentType.ECId, DocumentStatusId = DocumentStatus.ConfirmedId, SeriesId = SeriesAId, Date = DateTime.Today,
            CustomerId = CustomerId, DocumentLines = [Line(10, orderLineId)],
        });

        // Saved open (Save), then finished (SaveAndFinish) under the same id and line.
        var exLineId = Guid.NewGuid();
        // An open shipment of 4 fulfils nothing, takes no stock (30 remains) and leaves all 10
        // unsent.
        var shipmentId = await documents.SaveDocumentAsync(Shipment(DocumentStatus.OpenId, Line(4, exLineId, orderLineId)));
        Assert.Equal(0m, (await documents.GetFulfilledQuantitiesAsync([orderId]))[orderLineId]);
        Assert.Equal((30m, 10m), (await Stock(), (await Unsent(orderId))!.Value));

        // Reusing the document id and line id makes this save update the open shipment. Finishing
        // it fulfils 4, drops stock to 30 - 4 = 26 and leaves 10 - 4 = 6 unsent.
        var finished = Shipment(DocumentStatus.FinishedId, Line(4, exLineId, orderLineId));
        finished.Id = shipmentId;
        await documents.SaveDocumentAsync(finished);
        Assert.Equal(4m, (await documents.GetFulfilledQuantitiesAsync([orderId]))[orderLineId]);
        Assert.Equal((26m, 6m), (await Stock(), (await Unsent(orderId))!.Value));
        // Line sets no allocations, so the one found here was created on save, drawing from
        // SHIP-LOT in the warehouse.
        var taken = Assert.Single((await documents.FindByIdAsync(shipmentId, DocumentUtil.DocumentEXIncludes))!.DocumentLines.Single().DocumentLineAllocations);
        Assert.Equal(("SHIP-LOT", FinishedGoodsWarehouseId), (taken.Lot!.Code, taken.OriginLocationId!.Value));

        // A second finished shipment of 6 on a new line completes the order: 4 + 6 = 10 fulfilled,
        // stock 26 - 6 = 20, and the order leaves the unsent list.
        await documents.SaveDocumentAsync(Shipment(DocumentStatus.FinishedId, Line(6, originLineId: orderLineId)));
        Assert.Equal(10m, (await documents.GetFulfilledQuantitiesAsync([orderId]))[orderLineId]);
        Assert.Equal(20m, await Stock());
        Assert.Null(await Unsent(orderId));
    }

    [Fact]
    public async Task Open_shipment_is_listed_locked_while_leased_and_moves_to_the_previous_list_when_finished()
    {
        var documents = Get<IDocumentService>();
        var leases = Get<IDocumentLeaseStore>();
        // The two filters split shipments into open and any other status, as the screen's two
        // lists do.
        DocumentFilter open = new() { DocumentTypeId = DocumentType.EXId, DocumentStatusIds = [DocumentStatus.OpenId] };
        DocumentFilter previous = new() { DocumentTypeId = DocumentType.EXId, ExcludedDocumentStatusIds = [DocumentStatus.OpenId] };

        var id = await documents.SaveDocumentAsync(Shipment(DocumentStatus.OpenId, Line(1)));
        // A 30-second lease for the fixture terminal. While it is active, another holder's attempt
        // returns null.
        var lease = await leases.AcquireAsync(id, TerminalId, TimeSpan.FromSeconds(30));
        // The EX includes load the customer, so the listed row carries a name.
        Assert.Contains(await documents.GetAllAsync("", open, DocumentUtil.DocumentEXIncludes), d => d.Id == id && d.Customer!.Name != "");
        Assert.Contains(await leases.GetActiveAsync(), l => l.DocumentId == id);
        Assert.Null(await leases.AcquireAsync(id, Guid.NewGuid(), TimeSpan.FromSeconds(30)));

        var document = (await documents.FindByIdAsync(id, DocumentUtil.DocumentEXIncludes))!;
        document.DocumentStatusId = DocumentStatus.FinishedId;
        // The loaded status object is cleared, so only the new DocumentStatusId goes with the
        // save.
        document.DocumentStatus = null;
        await documents.SaveDocumentAsync(document);
        // Once the shipment is finished and the lease released, it leaves the open list, shows in
        // the previous list and has no active lease.
        await leases.ReleaseAsync(lease!);
        Assert.DoesNotContain(await documents.GetAllAsync("", open, DocumentUtil.DocumentEXIncludes), d => d.Id == id);
        Assert.Contains(await documents.GetAllAsync("", previous, DocumentUtil.DocumentEXIncludes), d => d.Id == id);
        Assert.DoesNotContain(await leases.GetActiveAsync(), l => l.DocumentId == id);
    }

    [Fact]
    public async Task Scanned_shipment_barcode_is_found_ignoring_case_and_an_unknown_one_finds_nothing()
    {
        var documents = Get<IDocumentService>();
        var id = await documents.SaveDocumentAsync(Shipment(DocumentStatus.OpenId, Line(1)));
        // The barcode is assigned on save, so it is read back from the stored document.
        var barcode = (await documents.FindByIdAsync(id))!.Barcode!;

        // A lower-case copy of the barcode still finds the shipment.
        Assert.Equal(id, (await documents.FindByBarcodeAsync(barcode.ToLowerInvariant()))!.Id);
        // No saved document carries this code, so the lookup returns null rather than throwing.
        Assert.Null(await documents.FindByBarcodeAsync("EX.A.999999"));
    }

    [Fact]
    public async Task Customer_search_lists_the_active_customers()
    {
        // Only the active filter is set; the seeded customer must be among the results.
        var customers = await Get<ICustomerService>().GetAllAsync(new CustomerFilter { IsActive = true });

        Assert.Contains(customers, c => c.Id == CustomerId && c.Name != "" && c.IsActive);
    }
}
