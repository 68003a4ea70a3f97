/*
 * Exercises the server through a connected client. The tests cover document save, lookup by id and
 * barcode, and counting; stock after a finished entry, a finished transfer and an open one;
 * document leases; change events reaching a second client; and the include lists of the Util
 * classes. They also cover unsent customer orders and pallet numbering with its failure paths. The
 * two builders assemble documents and raw egg lines in series A and leave numbering and barcodes
 * to the server.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using static Tests.Server.StandInServerFixture;

namespace Tests.Server;

public class ServerTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    /// <summary>
    /// Locations are nullable so that documents with no origin or destination can be built, as in
    /// the event and order tests.
    /// </summary>
    private static Document NewDocument(Guid typeId, Guid statusId, Guid? originId, Guid? destinationId, params DocumentLine[] lines) => new()
    {
        DocumentTypeId = typeId,
        DocumentStatusId = statusId,
        SeriesId = SeriesAId,
        Date = DateTime.Today,
        OriginLocationId = originId,
        DestinationLocationId = destinationId,
        DocumentLines = [.. lines],
    };

    /// <summary>
    /// Passing id lets a later document refer to this line through originLineId before anything is
    /// saved.
    /// </summary>
    private static DocumentLine Line(decimal quantity, Guid? id = null, Guid? originLineId = null, params DocumentLineAllocation[] allocations) => new()
    {
        Id = id,
        ProductId = RawEggProductId,
        Quantity = quantity,
        OriginDocumentLineId = originLineId,
        DocumentLineAllocations = [.. allocations],
    };

    [Fact]
    public async Task Terminal_comes_with_its_template_screens_through_TerminalViewModel_includes()
    {
        var terminal = await Get<ITerminalService>().FindByIdAsync(TerminalId);
        var template = await Get<ITerminalTemplateService>().FindByIdAsync(terminal!.TerminalTemplateId!.Value, ["TerminalTemplateScreens", "TerminalTemplateScreens.TerminalScreen"]);

        var codes = template!.TerminalTemplateScreens.OrderBy(s => s.SortOrder).Select(s => s.TerminalScreen!.Code).ToList();
        Assert.Equal(14, codes.Count);
        Assert.Equal("eggEntry", codes[0]);
        Assert.Equal("packagingConversion", codes[^1]);
    }

    [Fact]
    public async Task Saved_document_is_found_by_id_and_barcode_and_counted_by_filter()
    {
        var documents = Get<IDocumentService>();
        // Counted before the save, so the last check needs only a +1 whatever other tests have
        // saved.
        var filter = new DocumentFilter { DocumentTypeId = DocumentType.EXId, DocumentStatusIds = [DocumentStatus.OpenId], Date = DateTime.Today };
        var before = await documents.GetCountAsync(filter);
        var document = NewDocument(DocumentType.EXId, DocumentStatus.OpenId, RawEggWarehouseId, null, Line(5));
        // The loaded Series and Product are attached alongside their ids.
        document.Series = await Get<ISeriesService>().FindByIdAsync(SeriesAId);
        // The product includes are taken from the EX list: only paths starting
        // DocumentLines.Product. are kept and that prefix is cut off, so DocumentLines.Product.X
        // becomes X.
        document.DocumentLines[0].Product = await Get<IProductService>().FindByIdAsync(RawEggProductId, DocumentUtil.DocumentEXIncludes
            .Where(p => p.StartsWith("DocumentLines.Product.")).Select(p => p["DocumentLines.Product.".Length..]).ToArray());

        var id = await documents.SaveDocumentAsync(document);
        var found = await documents.FindByIdAsync(id, DocumentUtil.DocumentEXIncludes);
        // A leading space and lower case expect the lookup to trim the text and ignore case.
        var scanned = await documents.FindByBarcodeAsync(" " + found!.Barcode!.ToLowerInvariant());

        Assert.Equal(5, Assert.Single(found.DocumentLines).Quantity);
        Assert.Equal("A", found.Series!.Code);
        Assert.Equal($"EX.A.{found.Number}", found.Barcode);
        Assert.Equal(id, scanned!.Id);
        Assert.Null(await documents.FindByBarcodeAsync("EX.A.99999"));
        Assert.Equal(before + 1, await documents.GetCountAsync(filter));
    }

    [Fact]
    public async Task Stock_levels_follow_a_stock_entry_a_transfer_out_and_an_open_reservation()
    {
        var documents = Get<IDocumentService>();
        var inventory = Get<IInventoryService>();
        // Local helper that reads every stock row at one location.
        Task<List<StockLevel>> LevelsAt(Guid locationId) => inventory.GetStockLevelsAsync(new InventoryFilter { LocationIds = [locationId] }, true, true);

        await documents.SaveDocumentAsync(NewDocument(StockEntryTypeId, DocumentStatus.FinishedId, PavilionId, FinishedGoodsWarehouseId,
            Line(360, allocations: new DocumentLineAllocation
            {
                ProductId = RawEggProductId,
                Quantity = 360,
                DestinationHandlingUnit = new HandlingUnit { HandlingUnitIdentifier = "TEST-PALLET", HandlingUnitTypeId = PalletTypeId },
                Lot = new Lot { Code = "TEST-LOT", ProductId = RawEggProductId },
            })));
        // Assert.Single requires exactly one row in the finished goods warehouse, so nothing else
        // may be stocked there.
        var entered = Assert.Single(await LevelsAt(FinishedGoodsWarehouseId));
        // Quantity and Available are both 360 while nothing is reserved.
        Assert.Equal((360m, 360m, "TEST-PALLET", "TEST-LOT"), (entered.Quantity, entered.Available, entered.HandlingUnit!.HandlingUnitIdentifier, entered.Lot!.Code));
        Assert.NotEmpty(entered.Product!.Name);

        // Each allocation takes from the entered pallet and lot and keeps the same pallet at both
        // ends.
        DocumentLineAllocation Take(decimal quantity) => new()
        {
            ProductId = RawEggProductId, Quantity = quantity, LotId = entered.LotId,
            OriginHandlingUnitId = entered.HandlingUnitId, DestinationHandlingUnitId = entered.HandlingUnitId,
        };
        await documents.SaveDocumentAsync(NewDocument(InternalMovementTypeId, DocumentStatus.FinishedId, FinishedGoodsWarehouseId, NorthWarehouseId, Line(100, allocations: Take(100))));
        // The second movement is left open, so it reserves its 60 without moving them.
        await documents.SaveDocumentAsync(NewDocument(InternalMovementTypeId, DocumentStatus.OpenId, FinishedGoodsWarehouseId, NorthWarehouseId, Line(60, allocations: Take(60))));

        var left = Assert.Single(await LevelsAt(FinishedGoodsWarehouseId));
        // The finished move of 100 lowers the quantity to 360 - 100 = 260; the open 60 lowers only
        // Available, to 260 - 60 = 200.
        Assert.Equal((260m, 200m), (left.Quantity, left.Available));
        // Only the finished 100 reach the north warehouse.
        Assert.Equal(100m, Assert.Single(await LevelsAt(NorthWarehouseId)).Quantity);
    }

    [Fact]
    public async Task Lease_is_refused_to_a_second_holder_and_granted_after_release()
    {
        var leases = Get<IDocumentLeaseStore>();
        var documentId = Guid.NewGuid();
        var otherTerminalId = Guid.NewGuid();

        var lease = await leases.AcquireAsync(documentId, TerminalId, TimeSpan.FromSeconds(30));
        Assert.NotNull(lease);
        // A second terminal is refused while the lease is held, with null and not an exception.
        Assert.Null(await leases.AcquireAsync(documentId, otherTerminalId, TimeSpan.FromSeconds(30)));
        // Acquiring again as the holder returns the same SessionId.
        Assert.Equal(lease.SessionId, (await leases.AcquireAsync(documentId, TerminalId, TimeSpan.FromSeconds(30)))!.SessionId);

        await leases.ReleaseAsync(lease);
        // Release removes the lease, so the lookup gives null and the other terminal can then take
        // it.
        Assert.Null(await leases.FindByDocumentIdAsync(documentId));
        Assert.Equal(otherTerminalId, (await leases.AcquireAsync(documentId, otherTerminalId, TimeSpan.FromSeconds(30)))!.TerminalId);
    }

    [Fact]
    public async Task Save_on_one_client_raises_the_entity_event_on_another()
    {
        // The second client has its own connection and event store, so the event has to travel
        // through the server.
        var other = await server.ConnectAsync();
        var changed = new ConcurrentQueue<Guid>();
        other.GetRequiredService<IEntityEventStore>().RegisterHandler<EntityChangedEvent<Document, Guid>>(e => changed.Enqueue(e.EntityId));

        // Saved with no lines and no locations, since only its change event is checked.
        var id = await Get<IDocumentService>().SaveDocumentAsync(NewDocument(DocumentType.EXId, DocumentStatus.OpenId, null, null));

        // Polls up to 200 times at 25 ms, about 5 seconds, because the event arrives
        // asynchronously.
        for (var i = 0; i < 200 && !changed.Contains(id); i++)
        {
            await Task.Delay(25);
        }
        Assert.Contains(id, changed);
    }

    [Fact]
    public async Task Every_include_list_of_the_Util_classes_loads()
    {
        // Reflection collects every public string[] property of the three Util classes, each named
        // as class and property.
        var lists = new[] { typeof(DocumentUtil), typeof(ProductUtil), typeof(TerminalUtil) }
            .SelectMany(t => t.GetProperties().Where(p => p.PropertyType == typeof(string[])).Select(p => (t.Name + "." + p.Name, (string[])p.GetValue(null)!)));
        foreach (var (name, includes) in lists)
        {
            // The service is chosen by class name prefix; the document lookup uses a random id, so
            // it checks only that the includes are accepted.
            var call = name.StartsWith("Product") ? Get<IProductService>().FindByIdAsync(RawEggProductId, includes)
                : name.StartsWith("Terminal") ? Get<ITerminalService>().FindByIdAsync(TerminalId, includes)
                : (Task)Get<IDocumentService>().FindByIdAsync(Guid.NewGuid(), includes);
            // The test passes if no call throws.
            await call;
        }
    }

    [Fact]
    public async Task Unsent_customer_orders_keep_partly_shipped_lines_with_the_rest()
    {
        var documents = Get<IDocumentService>();
        Guid partlyShippedLine = Guid.NewGuid(), fullyShippedLine = Guid.NewGuid();
        // Confirmed EC orders with one line each, whose line ids the shipment below references.
        Document Order(Guid lineId, decimal quantity) =>
            NewDocument(DocumentType.ECId, DocumentStatus.ConfirmedId, null, null, Line(quantity, lineId));
        var partlyShippedOrder = await documents.SaveDocumentAsync(Order(partlyShippedLine, 10));
        var fullyShippedOrder = await documents.SaveDocumentAsync(Order(fullyShippedLine, 5));
        // One finished EX ships 4 of the 10 on one order and all 5 of the other.
        await documents.SaveDocumentAsync(NewDocument(DocumentType.EXId, DocumentStatus.FinishedId, null, null,
            Line(4, originLineId: partlyShippedLine), Line(5, originLineId: fullyShippedLine)));

        var unsent = await DocumentUtil.GetUnsentCustomerOrders(documents, DateTime.Today);

        // The partly shipped line comes back with only the remainder: 10 - 4 = 6.
        Assert.Equal(6, unsent.Single(d => d.Id == partlyShippedOrder).DocumentLines.Single().Quantity);
        // The fully shipped order is left out entirely.
        Assert.DoesNotContain(unsent, d => d.Id == fullyShippedOrder);
    }

    [Fact]
    public async Task TryCreateHandlingUnitAsync_numbers_pallets_by_SSCC_or_by_series_location_and_date()
    {
        var types = await Get<IDocumentTypeService>().GetAllAsync();
        var company = await Get<ICompanyService>().GetAsync();
        // Builds a document model from only type, series, destination and date; an optional
        // counter service can replace the real one to make allocation fail.
        Task<Shared.Common.ValueObjects.Result<HandlingUnit>> Create(string typeCode, Company owner, ISequenceCounterService? counters = null) => DocumentUtil.TryCreateHandlingUnitAsync(
            new Shared.Common.Models.DocumentModel(new Document
            {
                DocumentType = types.Single(t => t.Code == typeCode),
                Series = new Series { Id = SeriesAId, Code = "A" },
                DestinationLocation = new Location { Id = RawEggWarehouseId, Code = "A1" },
                Date = DateTime.Today,
            }),
            owner, PalletTypeId, counters ?? Get<ISequenceCounterService>(), Get<IHandlingUnitService>());

        // EX produces an SSCC from the company's GS1 prefix; GR produces an identifier built from
        // a counter.
        var sscc = (await Create("EX", company)).Value!.HandlingUnitIdentifier;
        var first = (await Create("GR", company)).Value!;
        var second = (await Create("GR", company)).Value!;
        // An empty GS1 prefix fails through the returned result and not through an exception.
        var failed = await Create("EX", new Company { GS1Prefix = "" });
        // The throwing counter's message becomes the first error of the result.
        var counterFailed = await Create("GR", company, new UnavailableCounters());

        // GS1 check digit: the first 17 digits are read right to left and weighted 3, 1, 3 and so
        // on; a weighted sum of 57 gives (10 - 7) % 10 = 3.
        var weighted = sscc[..17].Reverse().Select((c, i) => (c - '0') * (i % 2 == 0 ? 3 : 1)).Sum();
        Assert.Matches("^05601234[0-9]{10}$", sscc);
        Assert.Equal((10 - weighted % 10) % 10, sscc[17] - '0');
        // Series code A, location code A1, the date as yyMMdd and the counter padded to four
        // digits, so counter 7 gives AA1, the date, then 0007.
        Assert.Equal($"AA1{DateTime.Today:yyMMdd}{first.Counter:D4}", first.HandlingUnitIdentifier);
        // Two calls for the same series, location and date take consecutive counter values.
        Assert.Equal(first.Counter + 1, second.Counter);
        Assert.False(failed.Ok);
        Assert.Equal("Contador indisponível", counterFailed.FirstErrorMessage());
    }

    /// <summary>
    /// Counter service in which both allocation methods throw, to drive the failure path.
    /// </summary>
    private sealed class UnavailableCounters : ISequenceCounterService
    {
        public Task<long> AllocateNextSsccNumberAsync(string gs1Prefix, int extensionDigit) => throw new InvalidOperationException("Contador indisponível");

        public Task<long> AllocateNextLpnNumberAsync(Series series, Location location, DateTime date) => throw new InvalidOperationException("Contador indisponível");
    }
}
