/*
 * Drives the egg-entry screen's save, pallet label printing and reprint, terminal state,
 * packaging-material check and document validator through the client's services. SaveEntryAsync
 * rebuilds what the screen's save does. It resolves the terminal, its series and building, a
 * laying pavilion and the raw egg warehouse, and picks the grade "A" product of the pavilion's
 * production system. It then builds one line with one pallet allocation per pallet, validates the
 * document and saves it. PalletsAsync reads the saved pallets back, and the printing tests inspect
 * the requests captured by the fixture's print server.
 */
using ApiServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Client.Services;
using Shared.Client.ViewModels;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Common.Validators;
using Tests.Server;
using static Tests.Server.StandInServerFixture;

namespace Tests.Screens;

/// <summary>The egg-entry screen (StockEntryViewModel) against the stand-in, through the client forwarders.</summary>
public class StockEntryTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    /// <summary>
    /// Screen key under which the terminal state is stored, and the status given to the document in
    /// the validator test.
    /// </summary>
    private static readonly Guid EggEntryScreenId = new("00000000-0000-0000-0020-000000000001");
    private static readonly Guid FinishedStatusId = new("00000000-0000-0000-0002-000000000004");

    // StockEntryViewModel.RefreshProducts
    private static readonly string[] ProductIncludes = ["EggDefect", "EggGrade", "EggProductionSystem", "PackSpecProducts",
        "PackSpecProducts.TotalQuantityUOM", "PackSpecProducts.PackSpec", "PackSpecProducts.PackSpec.HandlingUnitType",
        "PackSpecProducts.PackSpec.PackSpecLevels", "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials",
        "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product",
        "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product.ProductType",
        "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product.StockTrackingType",
        "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.Product.UOM",
        "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.UOM",
        "PackSpecProducts.PackSpec.PackSpecLevels.PackSpecMaterials.SeparatorProduct", "ProductType", "ProductType.LotType",
        "ProductUoms", "ProductUoms.UOM", "ProductUoms.UOM.BaseUom", "StockTrackingType", "UOM"];

    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    /// <summary>
    /// Captures the print requests sent during a test, so they can be checked without printing.
    /// </summary>
    private PrintServer Printer => server.Printer;

    /// <summary>Opens the screen and saves an entry of <paramref name="pallets"/> pallets as StockEntryViewModel.Save builds it.</summary>
    private async Task<(Guid Id, Document Document, TerminalModel Terminal)> SaveEntryAsync(int pallets)
    {
        // PdaIncludes fills what TerminalModel needs here: series, location and the pallet label
        // settings used by the printing tests.
        var terminal = new TerminalModel((await Get<ITerminalService>().FindByIdAsync(TerminalId, TerminalUtil.PdaIncludes))!);
        var series = (await Get<ISeriesService>().FindByIdAsync(terminal.SeriesId!.Value))!;
        // The building is the parent of the terminal's location; the pavilion and warehouse are
        // searched among its children.
        var building = (await Get<ILocationService>().FindByIdAsync(terminal.LocationId!.Value))!.ParentId!.Value;
        var pavilion = (await Get<ILocationService>().GetAllAsync(null, new LocationFilter { ProducesEggs = true, ParentId = building },
            ["Parent", "EggProducerSite", "EggProducerSite.EggProductionSystem"])).First();
        // Single fails the test unless the raw egg warehouse is a stock location under that
        // building.
        var warehouse = (await Get<ILocationService>().GetAllAsync(null, new LocationFilter { HasStock = true, ParentId = building }, ["Parent"]))
            .Single(l => l.Id == RawEggWarehouseId);
        var system = pavilion.EggProducerSite!.EggProductionSystem!;
        // The product must belong to the pavilion's production system and have grade code "A";
        // First throws if none does.
        var product = (await Get<IProductService>().GetAllAsync(null, new ProductFilter { ProductTypeIds = [ProductType.RawEggId] }, ProductIncludes))
            .First(p => p.EggProductionSystemId == system.Id && p.EggGrade?.Code == "A");
        // The first pack spec sets each pallet's quantity and unit, so every line is one full
        // pallet.
        var packSpec = product.PackSpecProducts!.First();
        var pallet = (await Get<IHandlingUnitTypeService>().GetAllAsync()).First(t => t.Code == HandlingUnitType.PalletCode);
        var lotType = (await Get<ILotTypeService>().GetAllAsync()).First(t => t.Code == "rawegg");

        // Document type and status are found by code ("GR", "finished"), not by id.
        var model = new DocumentModel
        {
            Series = series, Date = DateTime.Now, LayDate = DateTime.Today, DestinationLocation = warehouse, OriginLocation = pavilion,
            DocumentType = (await Get<IDocumentTypeService>().GetAllAsync()).First(t => t.Code == "GR"),
            DocumentStatus = (await Get<IDocumentStatusService>().GetAllAsync()).First(s => s.Code == "finished"),
        };
        // One line and one allocation per pallet, numbered from 1. Each allocation gets a new
        // pallet handling unit and its own lot.
        for (var i = 0; i < pallets; i++)
        {
            var line = new DocumentLineModel { LineNumber = i + 1, Product = new ProductModel(product), Quantity = packSpec.TotalQuantity };
            // Picks the unit option that matches the pack spec's total quantity unit; it stays
            // null if none matches.
            line.SelectedUomOption = line.UomOptions.FirstOrDefault(o => o.Uom.Id == packSpec.TotalQuantityUOM?.Id);
            var allocation = new DocumentLineAllocationModel
            {
                OriginLocation = pavilion, DestinationLocation = warehouse, Product = line.Product, Quantity = line.Quantity,
                DestinationHandlingUnit = new HandlingUnit { HandlingUnitTypeId = pallet.Id!.Value, SeriesId = series.Id, SeriesCode = series.Code, LocationCode = warehouse.Code, Date = model.Date },
                Lot = LotUtil.CreateHatcheryLot(lotType, series, product, DateTime.Today, system, pavilion.EggProducerSite.Code),
                SelectedUomOption = line.SelectedUomOption,
            };
            // Twenty-eight days ahead; the stock test expects this date on every lot.
            allocation.Lot!.BestBeforeDate = DateTime.Today.AddDays(28);
            line.DocumentLineAllocations.Add(allocation);
            model.DocumentLines.Add(line);
        }
        // Validating before the save means a bad model fails here, not as a server error.
        var document = model.GetEntity();
        Assert.True(new DocumentValidator().Validate(document).IsValid);
        return (await Get<IDocumentService>().SaveDocumentAsync(document), document, terminal);
    }

    /// <summary>
    /// Flattens all allocations of all lines into their destination pallets, in line order, so
    /// index 0 is the first pallet.
    /// </summary>
    private Task<List<HandlingUnit>> PalletsAsync(Guid documentId) => Get<IDocumentService>().FindByIdAsync(documentId, ReprintLabelsViewModel.PalletIncludes)
        .ContinueWith(t => t.Result!.DocumentLines.SelectMany(l => l.DocumentLineAllocations).Select(a => a.DestinationHandlingUnit!).ToList());

    [Fact]
    public async Task Saved_entry_raises_the_warehouse_stock_per_pallet_and_lot_and_numbers_its_pallets_by_LPN()
    {
        // Two pallets: the entry is synced, then labels are printed with the terminal's own
        // printer, report and copy count.
        var (id, _, terminal) = await SaveEntryAsync(2);
        Assert.True(await Get<IDocumentSynchronizer>().TrySyncDocument(id));
        await Get<DocumentPrintingService>().PrintPalletLabels(id, terminal.PalletLabelPrinter, terminal.PalletLabelReport, terminal.PalletLabelNumCopies);

        var pallets = await PalletsAsync(id);
        // Only levels on this entry's pallets are kept, since the warehouse can hold stock from
        // other entries.
        var levels = (await Get<IInventoryService>().GetStockLevelsAsync(new InventoryFilter { LocationIds = [RawEggWarehouseId], ProductIds = [RawEggProductId] }, true, true))
            .Where(l => pallets.Any(p => p.Id == l.HandlingUnitId)).ToList();

        // Each pallet's stock level is 360.
        Assert.Equal([360m, 360m], levels.Select(l => l.Quantity));
        // Both lots have the same code and best-before date, yet the next line requires different
        // lot ids: each pallet gets its own lot record.
        Assert.All(levels, l => Assert.Equal(($"2PT0001{DateTime.Today:yyMMdd}", DateTime.Today.AddDays(28)), (l.Lot!.Code, l.Lot.BestBeforeDate)));
        Assert.NotEqual(levels[0].LotId, levels[1].LotId);
        // The LPN is a fixed prefix, today's date as yyMMdd and the counter in four digits; a
        // counter of 7 ends in 0007. The two counters must be consecutive.
        Assert.All(pallets, p => Assert.Equal((HandlingUnitIdentifierScheme.Lpn, $"AA1{DateTime.Today:yyMMdd}{p.Counter:D4}"), (p.HandlingUnitIdentifierScheme, p.HandlingUnitIdentifier)));
        Assert.Equal(pallets[0].Counter + 1, pallets[1].Counter);
        // A null fifth argument means the request names no pallet subset.
        Assert.Contains(Printer.Requests, r => r.Arguments[0] is Guid g && g == id && r.Arguments[4] == null);
    }

    [Fact]
    public async Task Reprint_sends_the_labels_of_the_two_chosen_pallets_of_an_earlier_entry()
    {
        // Three pallets are saved, and the entry must appear in the list for that document type
        // with the raw egg warehouse as destination.
        var (id, _, terminal) = await SaveEntryAsync(3);
        var listed = await Get<IDocumentService>().GetAllAsync(null, new DocumentFilter { DocumentTypeId = new("00000000-0000-0000-0001-000000000005") });
        Assert.Contains(listed, d => d.Id == id && d.DestinationLocationId == RawEggWarehouseId);

        // Skip(1) keeps the second and third pallets, so exactly two identifiers are sent.
        var chosen = (await PalletsAsync(id)).Skip(1).Select(p => p.HandlingUnitIdentifier).ToList();
        await Get<DocumentPrintingService>().PrintPalletLabels(id, terminal.PalletLabelPrinter, terminal.PalletLabelReport, 1, chosen);

        // The last request for this document is the reprint. Its fifth argument must carry the
        // chosen identifiers in order.
        var request = Printer.Requests.Last(r => r.Arguments[0] is Guid g && g == id);
        Assert.Equal("PrintServer_PrintPalletLabelsAsync", request.Method);
        Assert.Equal(chosen, Assert.IsAssignableFrom<IEnumerable<string>>(request.Arguments[4]));
        Assert.Equal(2, chosen.Distinct().Count());
    }

    [Fact]
    public async Task Terminal_state_saved_twice_is_stored_once_and_read_back_on_the_next_open()
    {
        var states = Get<ITerminalStateService>();
        var state = new TerminalState { TerminalId = TerminalId, TerminalScreenId = EggEntryScreenId };
        var level = new StockLevel { Product = new Product { Id = RawEggProductId }, Lot = new Lot { Id = Guid.NewGuid() }, HandlingUnit = new HandlingUnit { Id = Guid.NewGuid() } };
        state.SetState(new EggEntryTerminalState { SelectedStockLevels = [level] });
        // Saving the same state twice must leave only one record for this terminal and screen.
        await states.SaveAsync(state);
        await states.SaveAsync(state);

        var stored = Assert.Single(await states.GetAllAsync(), s => s.TerminalId == TerminalId && s.TerminalScreenId == EggEntryScreenId);
        var read = Assert.Single(stored.GetState<EggEntryTerminalState>().SelectedStockLevels);
        // The selected stock level survives serialization, keeping its product, lot and handling
        // unit ids.
        Assert.Equal((level.Product.Id, level.Lot.Id, level.HandlingUnit.Id), (read.Product.Id, read.Lot!.Id, read.HandlingUnit!.Id));
        // A state that was never set reads back as an empty selection, not null.
        Assert.Empty(new TerminalState().GetState<EggEntryTerminalState>().SelectedStockLevels);
    }

    [Fact]
    public async Task Packaging_material_check_lists_what_one_pallet_needs_against_the_warehouse_stock()
    {
        var packSpec = (await Get<IProductService>().FindByIdAsync(RawEggProductId, ["PackSpecProducts"]))!.PackSpecProducts!.First();

        // Asks for the materials of one pallet's total quantity, checked against the raw egg
        // warehouse.
        var rows = await Get<IPackagingMaterialService>().GetPackagingMaterialStockAsync(packSpec, packSpec.TotalQuantity, RawEggWarehouseId);

        // Sorted by name, there are two material rows, each needing 1.
        Assert.Equal([("Palete", 1m), ("Separador", 1m)], rows.Select(r => (r.Product.Name, r.RequiredQuantity)).OrderBy(r => r.Item1));
    }

    [Fact]
    public void Validator_refuses_an_entry_without_lines_or_with_a_line_without_unit()
    {
        var document = new Document { DocumentTypeId = Guid.NewGuid(), SeriesId = SeriesAId, DocumentStatusId = FinishedStatusId };
        // An entry with no lines is refused before any line is checked.
        Assert.Equal("Documento sem linhas", new DocumentValidator().Validate(document).Reason);

        document.DocumentLines = [new DocumentLine { LineNumber = 1, ProductId = RawEggProductId }];
        // A line without a unit is refused with its line number in the reason.
        Assert.Equal("Linha 1: unidade não definida", new DocumentValidator().Validate(document).Reason);
    }
}
