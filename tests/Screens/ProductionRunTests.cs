/*
 * Exercises the calls the production and replenishments screens make: loading the grader's
 * unfinished run, promoting its next packaging, and saving grader settings. LoadRunAsync finds the
 * run by grader and reloads it by id with full includes, and the load test checks that every
 * navigation the screens dereference is filled. ListenAsync opens a second client and returns a
 * waiter that polls for an entity event, so each update is confirmed as seen by another connection
 * before the test reloads. The promotion test posts a finished stock entry to the grader's
 * location and asks the replenishment service before and after.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Services;
using Shared.Common.Util;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Tests.Server;
using static Tests.Server.StandInServerFixture;

namespace Tests.Screens;

/// <summary>The production and replenishments screens: the grader's run, the promotion of a next packaging, the grader settings.</summary>
public class ProductionRunTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    /// <summary>
    /// Seed ids: the grader, its location, the pallet material product, and the packaging that the
    /// run's product holds as its next packaging.
    /// </summary>
    private static readonly Guid EggGraderId = new("00000000-0000-0000-0015-000000000001");
    private static readonly Guid GraderLocationId = new("00000000-0000-0000-0009-000000000008");
    private static readonly Guid PalletProductId = new("00000000-0000-0000-0010-000000000006");
    private static readonly Guid NextPackagingId = new("00000000-0000-0000-0012-000000001501");

    /// <summary>
    /// Services come from the fixture's main client; only ListenAsync opens another connection.
    /// </summary>
    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    private async Task<ProductionRun> LoadRunAsync()
    {
        // The first lookup has no includes and only supplies the id. The second loads that id with
        // ProductionRunUtil.Includes so rows and their navigations are filled.
        var unfinished = await Get<IProductionRunService>().FindUnfinishedByEggGraderIdAsync(EggGraderId);
        return (await Get<IProductionRunService>().FindByIdAsync(unfinished!.Id!.Value, ProductionRunUtil.Includes))!;
    }

    /// <summary>Collects the ids of one entity event type on a second client.</summary>
    private async Task<Func<Guid, Task<bool>>> ListenAsync<TEvent>(Func<TEvent, Guid> id) where TEvent : class
    {
        // Listening on a separate connection shows the event reaches other clients, not only the
        // one that made the change.
        var other = await server.ConnectAsync();
        var ids = new ConcurrentQueue<Guid>();
        other.GetRequiredService<IEntityEventStore>().RegisterHandler<TEvent>(e => ids.Enqueue(id(e)));
        // The waiter polls every 25 ms, up to 200 times (about five seconds), and returns whether
        // the id arrived. Ids received before the call also count, because the queue keeps them
        // all.
        return async expected =>
        {
            for (var i = 0; i < 200 && !ids.Contains(expected); i++)
            {
                await Task.Delay(25);
            }
            return ids.Contains(expected);
        };
    }

    [Fact]
    public async Task Unfinished_run_of_the_grader_loads_with_its_rows()
    {
        var run = await LoadRunAsync();

        // Each NotNull below checks an include path that the screens read without a null check.
        var product = Assert.Single(run.ProductionRunProducts);
        Assert.NotNull(product.ProductionState);
        Assert.NotNull(Assert.Single(product.ProductPackaging!.ProductPackagingLines).Product);
        Assert.NotNull(Assert.Single(run.ProductionRunSupplies).ProductionRunSupplyStatus);
        var batch = Assert.Single(run.ProductionBatches);
        Assert.NotNull(batch.EggProductionSystem);
        // The seeded terminal's confirmation and byproducts screens get a boxed row with labelled boxes and a supply row.
        Assert.Equal(2, Assert.Single(batch.ProductionRunProductBatches).ProductionRunBoxes.Count(b => !b.IsConfirmed));
        Assert.Single(batch.ProductionRunSupplyBatches);
        Assert.Equal("in_progress", run.ProductionRunStatus!.Code);
        Assert.NotNull(run.DestinationLocation);
        Assert.NotNull(Assert.Single(Assert.Single(run.EggGrader!.EggGraderEquipments).EggGraderEquipmentConsumables).Product);
        // A grader without an unfinished run gives none, and the screen clears.
        Assert.Null(await Get<IProductionRunService>().FindUnfinishedByEggGraderIdAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Promoted_packaging_is_stored_and_the_replenishments_follow_it()
    {
        // Resolved as the concrete service, not through an interface.
        var replenishments = Get<ProductionReplenishmentService>();
        // Registered before any change so the update caused by UpdateProductAsync is not missed.
        var runUpdated = await ListenAsync<EntityUpdatedEvent<ProductionRun, Guid>>(e => e.EntityId);
        var model = new ProductionRunModel(await LoadRunAsync());
        var product = model.ProductionRunProducts[0];
        // With the flag true, the check for this product is false before any pallet material
        // reaches the grader.
        Assert.False(await replenishments.HasNecessaryReplenishmentsAsync(model, product.Id!.Value, true));

        // The next packaging's material reaches the grader: the next packaging has what it needs.
        await Get<IDocumentService>().SaveDocumentAsync(new Document
        {
            DocumentTypeId = StockEntryTypeId,
            DocumentStatusId = DocumentStatus.FinishedId,
            SeriesId = SeriesAId,
            Date = DateTime.Today,
            DestinationLocationId = GraderLocationId,
            DocumentLines = [new() { ProductId = PalletProductId, Quantity = 5, DocumentLineAllocations = [new() { ProductId = PalletProductId, Quantity = 5 }] }],
        });
        // After a finished entry of 5 pallets into the grader's location, the same check turns
        // true.
        Assert.True(await replenishments.HasNecessaryReplenishmentsAsync(model, product.Id!.Value, true));

        // What ProductionRunViewModel does with a promotion.
        product.ProductPackaging = product.NextProductPackaging;
        // The next packaging becomes the current one and is cleared. Only the new packaging id is
        // sent, with null for the next one, and the reload confirms the server stores both.
        product.NextProductPackaging = null;
        await Get<IProductionRunService>().UpdateProductAsync(product.Id!.Value, product.ProductPackaging!.Id, null);

        // Reloading only after the update event reaches the second client makes sure the read sees
        // the stored change.
        Assert.True(await runUpdated(model.Id!.Value));
        var reloaded = new ProductionRunModel(await LoadRunAsync());
        Assert.Equal(NextPackagingId, reloaded.ProductionRunProducts[0].ProductPackaging!.Id);
        Assert.Null(reloaded.ProductionRunProducts[0].NextProductPackaging);
        // After promotion, the only requirement is the pallet product, with the 5 units posted
        // above in stock and marked required.
        var requirement = Assert.Single(await replenishments.CalculateReplenishmentsAsync(reloaded, null, false, false, true));
        Assert.Equal((PalletProductId, 5m, true), (requirement.Product.Id!.Value, requirement.Stock, requirement.IsRequired));
    }

    [Fact]
    public async Task Egg_grader_settings_are_stored_with_their_parts()
    {
        var graders = Get<IEggGraderService>();
        var graderUpdated = await ListenAsync<EntityUpdatedEvent<EggGrader, Guid>>(e => e.EntityId);
        var grader = await graders.FindByIdAsync(EggGraderId, EggGraderUtil.ProductionRunIncludes);
        // Only the first equipment's track changes. The reload checks that the value was stored
        // and that the equipment's consumables and their products survive the update.
        grader!.EggGraderEquipments[0].EggGraderTrack = 2;

        await graders.UpdateAsync(grader);

        Assert.True(await graderUpdated(EggGraderId));
        var equipment = Assert.Single((await graders.FindByIdAsync(EggGraderId, EggGraderUtil.ProductionRunIncludes))!.EggGraderEquipments);
        Assert.Equal(2, equipment.EggGraderTrack);
        Assert.NotNull(Assert.Single(equipment.EggGraderEquipmentConsumables).Product);
    }
}
