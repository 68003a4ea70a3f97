/*
 * Tests the production confirmation and byproducts calls of IProductionRunService against the
 * grader run the fixture seeds, reading each result back through BatchAsync or the finished-goods
 * stock. The box test drives every labelling path (reported, simulated, manual, preprinted) and
 * compares the batch row with a snapshot taken before the calls. The confirmation tests post
 * finished goods or byproducts, then check stock, the batch flags and that a repeated or premature
 * post is refused. The last two tests cover the terminal's label printer settings and when
 * PrintOptions counts as valid.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Dtos.Print;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Util;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Tests.Server;

namespace Tests.Screens;

/// <summary>The production confirmation and byproducts screens' calls, on the seeded run of grader CL2 (one batch, one boxed product, one supply).</summary>
public class ProductionConfirmationTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    /// <summary>
    /// These ids and codes must match the fixture's seed data. They name the grader, its unfinished
    /// run, the run's one batch and one supply batch, and the boxed, dirty and cracked products.
    /// </summary>
    private static readonly Guid GraderId = new("00000000-0000-0000-1600-000000000002");
    private static readonly Guid RunId = new("00000000-0000-0000-1600-000000000003");
    private static readonly Guid BatchId = new("00000000-0000-0000-1600-000000000007");
    private static readonly Guid SupplyBatchId = new("00000000-0000-0000-1600-000000000009");
    private static readonly Guid BoxedProductId = new("00000000-0000-0000-0010-000000000005");
    private static readonly Guid DirtyProductId = new("00000000-0000-0000-0010-000000000002");
    private static readonly Guid CrackedProductId = new("00000000-0000-0000-0010-000000000003");
    /// <summary>
    /// Passed to ConfirmBoxAsync with the grader id, so a box is confirmed by code without giving
    /// the run or batch id.
    /// </summary>
    private const string BatchCode = "L250107";
    private const string Gtin = "15601234000014";

    /// <summary>
    /// Resolved from the fixture client's container on each access.
    /// </summary>
    private IProductionRunService Runs => server.Client.GetRequiredService<IProductionRunService>();

    /// <summary>The batch as the screens rebuild it after each call (also once it is no longer active).</summary>
    private async Task<ProductionBatchModel> BatchAsync()
    {
        // The run is found by grader, not by RunId, so the `!` relies on the run still being
        // unfinished. ProductionRunUtil.Includes loads the batches, rows and boxes that the model
        // reads.
        var run = (await Runs.FindUnfinishedByEggGraderIdAsync(GraderId, ProductionRunUtil.Includes))!;
        var model = new ProductionRunModel(run);
        // Single() fails the test if the run ever holds more than one batch. The model's product
        // and supply lists are handed over so the batch model can pair its rows with them.
        return new ProductionBatchModel(run.ProductionBatches.Single(), model.ProductionRunProducts, model.ProductionRunSupplies);
    }

    /// <summary>
    /// Adds up every stock level of one product in the finished-goods warehouse, so all lots and
    /// handling units count as one quantity.
    /// </summary>
    private async Task<decimal> StockAsync(Guid productId) =>
        (await server.Client.GetRequiredService<IInventoryService>().GetStockLevelsAsync(
            new InventoryFilter { LocationIds = [StandInServerFixture.FinishedGoodsWarehouseId], ProductIds = [productId] }, false, false)).Sum(l => l.Quantity);

    [Fact]
    public async Task Each_box_path_adds_its_box_to_the_row_counts_and_an_unknown_box_is_refused()
    {
        // Snapshot before any call; the asserts below check differences from it, not absolute
        // counts.
        var before = (await BatchAsync()).ProductionRunProductBatches.Single();

        // Six box codes come from this block: one reported, one simulated, one manual and three
        // preprinted. Only reported and preprinted[1] are confirmed by code. Quantity rises by 4
        // against ReportedQuantity's 6, so the simulated and manual paths must count as confirmed
        // on creation.
        var reported = await Runs.ReportBoxLabeledSimulatedAsync(RunId, BatchId, Gtin);
        await Runs.ConfirmBoxAsync(GraderId, BatchCode, Gtin, reported);
        var simulated = await Runs.ConfirmBoxSimulatedAsync(RunId, BatchId, Gtin);
        var manual = await Runs.ConfirmBoxManualAsync(RunId, BatchId, Gtin);
        var preprinted = await Runs.PreprintBoxesAsync(RunId, BatchId, Gtin, 3);
        await Runs.ConfirmBoxAsync(GraderId, BatchCode, Gtin, preprinted[1]);

        var row = (await BatchAsync()).ProductionRunProductBatches.Single();
        Assert.Equal(before.ReportedQuantity + 6, row.ReportedQuantity);
        Assert.Equal(before.Quantity + 4, row.Quantity);
        // The codes are listed in the order they were created. Asserting that this order equals
        // the sorted order shows each call issues a higher code.
        string[] codes = [reported, simulated, manual, .. preprinted];
        Assert.Equal(codes.Order(), codes);
        // Filtering by these codes ignores other boxes on the row; the row must then hold exactly
        // these six.
        Assert.Equal(codes, row.ProductionRunBoxes.Select(b => b.BoxCode).Where(codes.Contains).Order());
        // Only the two preprinted boxes that were never confirmed are still unconfirmed.
        Assert.Equal([preprinted[0], preprinted[2]], row.ProductionRunBoxes.Where(b => !b.IsConfirmed).Select(b => b.BoxCode).Where(codes.Contains).Order());

        // No call above issued this code. The refusal message must name it.
        var unknown = await Assert.ThrowsAnyAsync<Exception>(() => Runs.ConfirmBoxAsync(GraderId, BatchCode, Gtin, "L250107-9999"));
        Assert.Contains("Caixa L250107-9999 não encontrada", unknown.Message);
        // Confirming an already confirmed box also throws, and neither refusal changes the row's
        // Quantity.
        await Assert.ThrowsAnyAsync<Exception>(() => Runs.ConfirmBoxAsync(GraderId, BatchCode, Gtin, reported));
        Assert.Equal(row.Quantity, (await BatchAsync()).ProductionRunProductBatches.Single().Quantity);
    }

    [Fact]
    public async Task Confirming_the_finished_products_posts_the_confirmed_boxes_and_marks_the_batch()
    {
        // Adds at least one confirmed box so the posted quantity is not zero. confirmedBoxes is
        // read afterwards, so it also includes earlier confirmations on this fixture.
        await Runs.ConfirmBoxSimulatedAsync(RunId, BatchId, Gtin);
        var confirmedBoxes = (await BatchAsync()).ProductionRunProductBatches.Single().Quantity;
        var changed = new ConcurrentQueue<Guid>();
        // The handler is registered before the call so the run's change event cannot arrive
        // unseen. ConcurrentQueue lets the handler enqueue while the loop below reads.
        server.Client.GetRequiredService<IEntityEventStore>().RegisterHandler<EntityChangedEvent<ProductionRun, Guid>>(e => changed.Enqueue(e.EntityId));

        await Runs.ConfirmBatchFinishedProductsAsync(RunId, BatchId);

        // The screens do not reload after this call: the run's change event does.
        for (var i = 0; i < 200 && !changed.Contains(RunId); i++)
        {
            // Polls at most 200 times at 25 ms, about five seconds, and stops as soon as the run
            // id is in the queue.
            await Task.Delay(25);
        }
        // Stock and flags are checked only after the event. With 3 confirmed boxes, the warehouse
        // must hold exactly 36 units of the boxed product.
        Assert.Contains(RunId, changed);

        // A box of the packaging holds 12 units of the product.
        Assert.Equal(confirmedBoxes * 12, await StockAsync(BoxedProductId));
        Assert.True((await BatchAsync()).FinishedGoodsConfirmed);
        // Once FinishedGoodsConfirmed is set, posting the same batch a second time throws.
        await Assert.ThrowsAnyAsync<Exception>(() => Runs.ConfirmBatchFinishedProductsAsync(RunId, BatchId));
    }

    [Fact]
    public async Task A_supply_batch_is_saved_then_confirmed_and_then_the_batch_byproducts_are_posted()
    {
        // The last argument false stores 5 dirty and 3 cracked without confirming the supply
        // batch.
        await Runs.ConfirmSupplyBatchAsync(SupplyBatchId, 5, 3, false);
        var saved = (await BatchAsync()).ProductionRunSupplyBatches.Single();
        Assert.Equal((5m, 3m, false), (saved.DirtyQuantity, saved.CrackedQuantity, saved.IsConfirmed));
        // Byproducts cannot be posted while a supply batch is still unconfirmed, and the refusal
        // message is checked for that reason.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => Runs.ConfirmBatchByproductsAsync(RunId, BatchId));
        Assert.Contains("por confirmar", refused.Message);

        // Saving again with true replaces the quantities with 6 and 2 and confirms. With a single
        // supply batch, that makes AreAllSupplyBatchesConfirmed true.
        await Runs.ConfirmSupplyBatchAsync(SupplyBatchId, 6, 2, true);
        Assert.True((await BatchAsync()).AreAllSupplyBatchesConfirmed);
        await Runs.ConfirmBatchByproductsAsync(RunId, BatchId);

        // The stock equals the confirmed 6 and 2, not the first save's 5 and 3, so only the last
        // saved quantities are posted.
        Assert.Equal(6, await StockAsync(DirtyProductId));
        Assert.Equal(2, await StockAsync(CrackedProductId));
        Assert.True((await BatchAsync()).ByproductsConfirmed);
    }

    [Fact]
    public async Task Label_print_options_chosen_on_the_screen_are_saved_on_the_terminal_with_its_other_settings()
    {
        var terminals = server.Client.GetRequiredService<ITerminalService>();
        // EditIncludes brings the terminal's document types with it, so SaveAsync receives them
        // along with the three changed label fields.
        var terminal = (await terminals.FindByIdAsync(StandInServerFixture.TerminalId, TerminalUtil.EditIncludes))!;
        (terminal.PackagingLabelPrinter, terminal.PackagingLabelReport, terminal.PackagingLabelNumCopies) = ("Zebra 2", "caixa-10x15", 2);

        await terminals.SaveAsync(terminal);

        // EggGrader is added to the includes to show that saving the label fields keeps the grader
        // link and the number of document types.
        var saved = (await terminals.FindByIdAsync(StandInServerFixture.TerminalId, [.. TerminalUtil.EditIncludes, "EggGrader"]))!;
        Assert.Equal(("Zebra 2", "caixa-10x15", 2), (saved.PackagingLabelPrinter, saved.PackagingLabelReport, saved.PackagingLabelNumCopies));
        Assert.Equal(terminal.TerminalDocumentTypes.Count, saved.TerminalDocumentTypes.Count);
        Assert.NotNull(saved.EggGrader);
    }

    /// <summary>The terminal's label settings are used as they are only when all three are set; otherwise the screen asks for them.</summary>
    [Fact]
    public void Print_options_need_a_printer_a_report_and_at_least_one_copy()
    {
        // Only this first set passes. Zero copies, an empty printer name and a report of only
        // whitespace each make the options invalid.
        Assert.True(new PrintOptions(PrinterType.System, "Etiquetas Caixas", null, "packaging-label", 1).IsValid());
        Assert.False(new PrintOptions(PrinterType.System, "Etiquetas Caixas", null, "packaging-label", 0).IsValid());
        Assert.False(new PrintOptions(PrinterType.System, "", null, "packaging-label", 1).IsValid());
        Assert.False(new PrintOptions(PrinterType.System, "Etiquetas Caixas", null, " ", 1).IsValid());
    }
}
