// Stand-in for the backend server: the boxes the grader fills, and the confirmation of a batch's finished products and byproducts.
using ApiServer.Data;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;
using Shared.Common.Enums;

namespace ApiServer.Services;

/// <summary>
/// A box belongs to one run product in one batch (a ProductionRunProductBatch, made on its first box): ReportedQuantity counts
/// the labelled boxes, Quantity the confirmed ones. Box codes are "{batch code}-{n:D4}", numbered per product and batch. A
/// confirmed batch posts its finished products (confirmed boxes times the packaging quantity) or its byproducts (the dirty and
/// cracked eggs of its supply batches) into the run's destination with one finished "PR" document. Each change sends the run's
/// entity events.
/// </summary>
public class ProductionConfirmationService(StandInDbContext db, ProductionRunService productionRuns, ProductService products,
    DocumentService documents, EntityEvents events)
{
    public static readonly Guid ProductionDocumentTypeId = new("00000000-0000-0000-1600-000000000001");
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Adds <paramref name="count"/> labelled boxes (confirmed too when <paramref name="confirmed"/>) and returns their codes in order.</summary>
    public async Task<List<string>> AddBoxesAsync(Guid productionRunId, Guid productionBatchId, string gtin, int count, bool confirmed)
    {
        List<string> codes = [];
        await Gate.WaitAsync();
        try
        {
            var batch = await db.Set<ProductionBatch>().Include(b => b.ProductionRunProductBatches).ThenInclude(pb => pb.ProductionRunBoxes)
                .FirstOrDefaultAsync(b => b.Id == productionBatchId && b.ProductionRunId == productionRunId)
                ?? throw new HubException("Lote de produção não encontrado");
            var productIds = await RunProductIdsAsync(productionRunId, gtin);
            var row = batch.ProductionRunProductBatches.FirstOrDefault(pb => productIds.Contains(pb.ProductionRunProductId))
                ?? db.Add(new ProductionRunProductBatch
                {
                    ProductionBatchId = batch.Id,
                    ProductionRunProductId = productIds.FirstOrDefault() ?? throw new HubException($"Produto {gtin} não está na produção"),
                }).Entity;
            for (var n = row.ProductionRunBoxes.Count + 1; codes.Count < count; n++)
            {
                codes.Add($"{batch.BatchCode}-{n:D4}");
                db.Add(new ProductionRunBox { ProductionRunProductBatchId = row.Id, BoxCode = codes[^1], LabeledAt = DateTime.Now, IsConfirmed = confirmed });
            }
            row.ReportedQuantity += count;
            row.Quantity += confirmed ? count : 0;
            await db.SaveChangesAsync();
        }
        finally
        {
            db.ChangeTracker.Clear();
            Gate.Release();
        }
        await RunChangedAsync(productionRunId);
        return codes;
    }

    /// <summary>Confirms a labelled box of the grader's unfinished run, found by batch code, GTIN and box code.</summary>
    public async Task ConfirmBoxAsync(Guid eggGraderId, string batchCode, string gtin, string boxCode)
    {
        var run = await productionRuns.FindUnfinishedByEggGraderIdAsync(eggGraderId, null) ?? throw new HubException("Classificadora sem produção em curso");
        await Gate.WaitAsync();
        try
        {
            var productIds = await RunProductIdsAsync(run.Id!.Value, gtin);
            var row = await db.Set<ProductionBatch>().Where(b => b.ProductionRunId == run.Id && b.BatchCode == batchCode)
                .SelectMany(b => b.ProductionRunProductBatches).Include(pb => pb.ProductionRunBoxes)
                .FirstOrDefaultAsync(pb => productIds.Contains(pb.ProductionRunProductId));
            var box = row?.ProductionRunBoxes.FirstOrDefault(b => b.BoxCode == boxCode && !b.IsConfirmed)
                ?? throw new HubException($"Caixa {boxCode} não encontrada ou já confirmada");
            box.IsConfirmed = true;
            row!.Quantity++;
            await db.SaveChangesAsync();
        }
        finally
        {
            db.ChangeTracker.Clear();
            Gate.Release();
        }
        await RunChangedAsync(run.Id.Value);
    }

    public async Task ConfirmSupplyBatchAsync(Guid productionRunSupplyBatchId, decimal dirtyQuantity, decimal crackedQuantity, bool confirm)
    {
        var supplyBatch = await db.Set<ProductionRunSupplyBatch>().FirstOrDefaultAsync(sb => sb.Id == productionRunSupplyBatchId)
            ?? throw new HubException("Lote de fornecimento não encontrado");
        supplyBatch.DirtyQuantity = dirtyQuantity;
        supplyBatch.CrackedQuantity = crackedQuantity;
        supplyBatch.IsConfirmed |= confirm;
        await db.SaveChangesAsync();
        var runId = await db.Set<ProductionBatch>().Where(b => b.Id == supplyBatch.ProductionBatchId).Select(b => b.ProductionRunId).FirstAsync();
        await RunChangedAsync(runId!.Value);
    }

    public async Task ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId)
    {
        var batch = await MarkBatchAsync(productionRunId, productionBatchId, b => b.FinishedGoodsConfirmed, b => b.FinishedGoodsConfirmed = true);
        var runProducts = await db.Set<ProductionRunProduct>().AsNoTracking().Include(p => p.Product).Include(p => p.ProductPackaging)
            .Where(p => p.ProductionRunId == productionRunId).ToDictionaryAsync(p => p.Id!.Value);
        await PostAsync(productionRunId, batch, batch.ProductionRunProductBatches.Where(pb => pb.Quantity > 0).Select(pb =>
        {
            var runProduct = runProducts[pb.ProductionRunProductId!.Value];
            return (runProduct.Product!, runProduct.ProductPackagingId, pb.Quantity * (runProduct.ProductPackaging?.Quantity ?? 1));
        }));
    }

    public async Task ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId)
    {
        var batch = await MarkBatchAsync(productionRunId, productionBatchId,
            b => b.ByproductsConfirmed || b.ProductionRunSupplyBatches.Any(sb => !sb.IsConfirmed), b => b.ByproductsConfirmed = true);
        var supplySystems = await db.Set<ProductionRunSupply>().Where(s => s.ProductionRunId == productionRunId)
            .ToDictionaryAsync(s => s.Id!.Value, s => s.EggProductionSystemId);
        List<(Product, Guid?, decimal)> byproducts = [];
        foreach (var supplyBatch in batch.ProductionRunSupplyBatches)
        {
            var systemId = batch.EggProductionSystemId ?? supplySystems.GetValueOrDefault(supplyBatch.ProductionRunSupplyId ?? Guid.Empty);
            var defects = systemId == null ? [] : await products.GetRawEggProductsWithDefectAsync(systemId.Value, ["EggDefect"]);
            foreach (var (code, quantity) in new[] { ("dirty", supplyBatch.DirtyQuantity), ("cracked", supplyBatch.CrackedQuantity) }.Where(d => d.Item2 > 0))
            {
                byproducts.Add((defects.FirstOrDefault(p => p.EggDefect?.Code == code) ?? throw new HubException($"Sem produto de ovo {code}"), null, quantity));
            }
        }
        await PostAsync(productionRunId, batch, byproducts.GroupBy(b => b.Item1.Id).Select(g => (g.First().Item1, (Guid?)null, g.Sum(b => b.Item3))));
    }

    /// <summary>Marks the batch of the run (refused when <paramref name="refused"/> holds) and returns it with its rows.</summary>
    private async Task<ProductionBatch> MarkBatchAsync(Guid productionRunId, Guid productionBatchId, Func<ProductionBatch, bool> refused, Action<ProductionBatch> mark)
    {
        var batch = await db.Set<ProductionBatch>().Include(b => b.ProductionRunProductBatches).Include(b => b.ProductionRunSupplyBatches)
            .FirstOrDefaultAsync(b => b.Id == productionBatchId && b.ProductionRunId == productionRunId);
        if (batch == null || refused(batch))
        {
            throw new HubException("Lote de produção não encontrado, já confirmado ou com lotes de fornecimento por confirmar");
        }
        mark(batch);
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        return batch;
    }

    /// <summary>One finished production document of the batch: each (product, packaging, quantity in the product's unit) into the run's destination.</summary>
    private async Task PostAsync(Guid productionRunId, ProductionBatch batch, IEnumerable<(Product Product, Guid? PackagingId, decimal Quantity)> outputs)
    {
        var run = await db.Set<ProductionRun>().AsNoTracking().FirstAsync(r => r.Id == productionRunId);
        await documents.SaveDocumentAsync(new Document
        {
            DocumentTypeId = ProductionDocumentTypeId,
            DocumentStatusId = DocumentStatus.FinishedId,
            Date = batch.ProductionDate,
            EggGraderId = run.EggGraderId,
            ProductionBatchId = batch.Id,
            DestinationLocationId = run.DestinationLocationId,
            DocumentLines = outputs.Select((o, i) => new DocumentLine
            {
                LineNumber = i + 1,
                DocumentLineType = DocumentLineType.FinishedProduct,
                ProductId = o.Product.Id,
                ProductPackagingId = o.PackagingId,
                UOMId = o.Product.UOMId,
                MainUOMId = o.Product.UOMId,
                Quantity = o.Quantity,
                UOMToMainNumerator = 1,
                UOMToMainDenominator = 1,
                DocumentLineAllocations =
                [
                    new()
                    {
                        ProductId = o.Product.Id, ProductPackagingId = o.PackagingId, ProductionBatchId = batch.Id, UOMId = o.Product.UOMId,
                        MainUOMId = o.Product.UOMId, Quantity = o.Quantity, UOMToMainNumerator = 1, UOMToMainDenominator = 1,
                    },
                ],
            }).ToList(),
        });
        await RunChangedAsync(productionRunId);
    }

    /// <summary>The run's products of that packaging GTIN (or, without packaging, product GTIN), the one in progress first.</summary>
    private Task<List<Guid?>> RunProductIdsAsync(Guid productionRunId, string gtin)
    {
        return db.Set<ProductionRunProduct>()
            .Where(p => p.ProductionRunId == productionRunId
                && (p.ProductPackaging != null ? p.ProductPackaging.GTIN == gtin : p.Product != null && p.Product.GTIN == gtin))
            .OrderByDescending(p => p.ProductionState != null && p.ProductionState.Code == "inProgress")
            .Select(p => p.Id).ToListAsync();
    }

    private Task RunChangedAsync(Guid productionRunId)
    {
        return events.SavedAsync(new ProductionRun(), productionRunId, true);
    }
}
