/*
 * Tests the production-run model and the replenishment service on in-memory entities.
 * ProductionRunModel is checked for three things: wiring each batch row to the run's shared
 * product, supply and batch model instances, keeping a live list of unfinished products, and
 * re-raising product property changes. The replenishment tests build a run through NewRun. NewRun
 * gives ProductionReplenishmentService a location service that returns one grader location and an
 * inventory service that filters a fixed stock list by the requested location and product ids.
 * Stock of the same materials at a second location is included to check that it is left out.
 */
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Common.Services;

namespace Tests.Production;

public class ProductionTests
{
    /// <summary>
    /// States are told apart only by Code. InProgress and Pending products both appear among the
    /// unfinished products in the tests below, and Finished ones do not.
    /// </summary>
    private static readonly ProductionState InProgress = new() { Id = Guid.NewGuid(), Code = "inProgress" };
    private static readonly ProductionState Pending = new() { Id = Guid.NewGuid(), Code = "pending" };
    private static readonly ProductionState Finished = new() { Id = Guid.NewGuid(), Code = "finished" };

    /// <summary>
    /// The current packaging and the next packaging are separate, optional slots; the replenishment
    /// tests fill one or both.
    /// </summary>
    private static ProductionRunProduct NewProduct(ProductionState state, ProductPackaging? packaging = null, ProductPackaging? next = null) =>
        new() { Id = Guid.NewGuid(), ProductionState = state, ProductPackaging = packaging, NextProductPackaging = next };

    private static Product NewMaterial(string name) => new() { Id = Guid.NewGuid(), Name = name };

    private static ProductPackaging NewPackaging(params (Product Material, decimal Quantity)[] lines) =>
        new() { Id = Guid.NewGuid(), ProductPackagingLines = lines.Select(l => new ProductPackagingLine { ProductId = l.Material.Id, Product = l.Material, Quantity = l.Quantity }).ToList() };

    [Fact]
    public void ProductionRunModel_links_rows_to_the_run_s_shared_instances()
    {
        var active = NewProduct(InProgress);
        var finished = NewProduct(Finished);
        var supply = new ProductionRunSupply { Id = Guid.NewGuid() };
        var batch = new ProductionBatch
        {
            Id = Guid.NewGuid(),
            ProductionRunProductBatches = [new() { ProductionRunProductId = active.Id }, new() { ProductionRunProductId = finished.Id }],
            ProductionRunSupplyBatches = [new() { ProductionRunSupplyId = supply.Id }],
        };
        var confirmedBatch = new ProductionBatch { Id = Guid.NewGuid(), FinishedGoodsConfirmed = true, ByproductsConfirmed = true };
        var model = new ProductionRunModel(new ProductionRun
        {
            Id = Guid.NewGuid(),
            ProductionRunProducts = [active, finished],
            ProductionRunSupplies = [supply],
            ProductionBatches = [batch, confirmedBatch],
        });

        // A batch with both confirmations done is no longer active.
        var batchModel = Assert.Single(model.ActiveProductionBatches);
        // Every product-batch row points back at the batch model itself, and the Distinct check
        // confirms that all rows share one instance.
        Assert.All(batchModel.ProductionRunProductBatches, pb => Assert.Same(batchModel, pb.ProductionBatch));
        Assert.Single(batchModel.ProductionRunProductBatches.Select(pb => pb.ProductionBatch).Distinct());
        // The row's product resolves by ProductionRunProductId to the run's own product model, and
        // that product's ProductionRun is the run model.
        Assert.Same(model.ProductionRunProducts[0], batchModel.ProductionRunProductBatches[0].ProductionRunProduct);
        Assert.Same(model, batchModel.ProductionRunProductBatches[0].ProductionRunProduct!.ProductionRun);
        Assert.Same(model.ProductionRunSupplies[0], batchModel.ProductionRunSupplyBatches[0].ProductionRunSupply);
        Assert.Same(batchModel, batchModel.ProductionRunSupplyBatches[0].ProductionBatch);

        // Active products are the unfinished ones, as the same instances, in one collection that is kept up to date.
        var activeProducts = model.ActiveProductionRunProducts;
        Assert.Same(model.ProductionRunProducts[0], Assert.Single(activeProducts));
        // The product is added after ActiveProductionRunProducts was read, yet it shows up in the
        // collection already held, because the model returns the same collection and updates it.
        var added = new ProductionRunProductModel(NewProduct(Pending), model);
        model.ProductionRunProducts.Add(added);
        Assert.Same(activeProducts, model.ActiveProductionRunProducts);
        Assert.Contains(added, activeProducts);

        // A product change is raised again with the product as sender, also for a product added later.
        var senders = new List<object?>();
        model.ProductionRunProductPropertyChanged += (sender, e) => senders.Add(sender);
        // The first sender is a product present at construction and the second is the one added
        // later, so handlers are attached to both.
        model.ProductionRunProducts[0].HasReplenishments = true;
        added.HasReplenishments = true;
        Assert.Equal([model.ProductionRunProducts[0], added], senders);
    }

    [Fact]
    public async Task CalculateReplenishments_gives_one_requirement_per_material_with_one_line_per_packaging_and_the_grader_stock()
    {
        var box = NewMaterial("Caixa");
        var label = NewMaterial("Rótulo");
        var tray = NewMaterial("Alvéolo");
        // Grader stock here is 10 boxes, no labels and 1 tray; NewRun also puts 100 of each at
        // another location.
        var (service, model) = NewRun(
            [(box, 10m), (label, 0m), (tray, 1m)],
            NewProduct(InProgress, NewPackaging((box, 1), (label, 2))),
            NewProduct(Pending, NewPackaging((box, 1), (tray, 5))),
            // Finished products and the next packaging do not count here.
            NewProduct(Finished, NewPackaging((label, 1))),
            NewProduct(Pending, next: NewPackaging((label, 1))));

        // Results are keyed by product; the two calls in this test differ only in the fourth
        // argument.
        var all = (await service.CalculateReplenishmentsAsync(model, null, false, false, true)).ToDictionary(r => r.Product);

        Assert.Equal(3, all.Count);
        // Box is used by two counted packagings, giving two lines. Label gets only one line,
        // because the finished product's packaging and the next packaging are skipped.
        Assert.Equal(2, all[box].Lines.Count);
        // Each line's Parent is the very requirement object returned for its product.
        Assert.All(all.Values.SelectMany(r => r.Lines), l => Assert.Same(all[l.Parent.Product], l.Parent));
        // Required when a product in production uses it.
        Assert.True(all[box].IsRequired);
        // Label is required through the in-progress product's packaging; tray appears only on a
        // pending product's packaging, so it is not required.
        Assert.True(all[label].IsRequired);
        Assert.False(all[tray].IsRequired);
        // Stock at the grader; running low below two bowls' worth (one unit of every packaging using it).
        Assert.Equal(10m, all[box].Stock);
        Assert.False(all[box].IsRunningLow);
        // Box is used at 1 + 1 = 2 per unit, so two units' worth is 4 against a stock of 10, which
        // is not low. Tray is used at 5 per unit, so two units' worth is 10 against a stock of 1,
        // which is low.
        Assert.True(all[tray].IsRunningLow);

        // With the fourth argument true, only required materials remain, so tray drops out; the
        // result is sorted by Name before comparing.
        var required = await service.CalculateReplenishmentsAsync(model, null, false, true, true);
        Assert.Equal([box, label], required.Select(r => r.Product).OrderBy(p => p.Name));
    }

    [Fact]
    public async Task HasNecessaryReplenishments_needs_a_packaging_unit_s_worth_of_each_material_of_the_product_s_packaging()
    {
        var box = NewMaterial("Caixa");
        var label = NewMaterial("Rótulo");
        var ready = NewProduct(InProgress, NewPackaging((box, 1)), next: NewPackaging((box, 1), (label, 1)));
        var noPackaging = NewProduct(InProgress);
        // The grader holds just 1 box, with no label stock at all.
        var (service, model) = NewRun([(box, 1m)], ready, noPackaging);

        // The current packaging needs one box per unit and the grader has one, so the answer is
        // true.
        Assert.True(await service.HasNecessaryReplenishmentsAsync(model, ready.Id!.Value, false));
        // The next packaging also needs the label, which the grader does not hold.
        Assert.False(await service.HasNecessaryReplenishmentsAsync(model, ready.Id!.Value, true));
        // A product with no packaging gives false.
        Assert.False(await service.HasNecessaryReplenishmentsAsync(model, noPackaging.Id!.Value, false));
    }

    private static (ProductionReplenishmentService, ProductionRunModel) NewRun((Product Material, decimal Available)[] graderStock, params ProductionRunProduct[] products)
    {
        var location = new Location { Id = Guid.NewGuid(), EggGraderTrackNum = 1 };
        var elsewhere = new Location { Id = Guid.NewGuid() };
        // The same materials elsewhere are not the grader's stock.
        var levels = graderStock.Select(s => new StockLevel { ProductId = s.Material.Id, LocationId = location.Id, Available = s.Available })
            .Concat(graderStock.Select(s => new StockLevel { ProductId = s.Material.Id, LocationId = elsewhere.Id, Available = 100 }))
            .ToList();
        // The run carries an EggGrader, but the fake location service ignores the grader id and
        // returns the single grader location.
        var run = new ProductionRun { Id = Guid.NewGuid(), EggGrader = new EggGrader { Id = Guid.NewGuid() }, ProductionRunProducts = products.ToList() };
        return (new ProductionReplenishmentService(new FakeLocationService([location]), new FakeInventoryService(levels)), new ProductionRunModel(run));
    }

    private class FakeLocationService(List<Location> virtualLocations) : ILocationService
    {
        /// <summary>
        /// Members these tests do not need throw NotSupportedException, so any call to them fails
        /// the test.
        /// </summary>
        public Task<Location?> FindByIdAsync(Guid id) => throw new NotSupportedException();
        public Task<List<Location>> GetAllAsync(string? searchQuery = null, LocationFilter? filter = null, string[]? includes = null) => throw new NotSupportedException();
        public Task<List<Location>> GetVirtualForEggGraderAsync(Guid eggGraderId) => Task.FromResult(virtualLocations);
    }

    private class FakeInventoryService(List<StockLevel> levels) : IInventoryService
    {
        /// <summary>
        /// Levels are filtered by both the filter's location ids and its product ids, which must be
        /// non-null here; the two load flags are ignored.
        /// </summary>
        public Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter filter, bool loadProducts, bool loadLots) =>
            Task.FromResult(levels.Where(l => filter.LocationIds!.Contains(l.LocationId!.Value) && filter.ProductIds!.Contains(l.ProductId!.Value)).ToList());
        public Task<List<HandlingUnit>> GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId) => throw new NotSupportedException();
        public Task<Dictionary<Guid, decimal>> GetCurrentStockForProductsAsync(InventoryFilter filter) => throw new NotSupportedException();
    }
}
