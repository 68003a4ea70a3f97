/*
 * Wraps a production batch entity with its product rows and supply rows, built once in the
 * constructor. Each row is matched to the run's product or supply model by id, and each row holds
 * this batch instance. The scalar properties read straight from the entity. The awaiting flags
 * combine the entity's closed state with its two confirmation flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A production batch with its product rows and supply rows. Each row holds this very instance as its batch, and
/// the run's own product and supply models.
/// </summary>
public class ProductionBatchModel : ObservableObject
{
    private readonly ProductionBatch _productionBatch;

    public ProductionBatchModel(ProductionBatch productionBatch, IEnumerable<ProductionRunProductModel> productionRunProducts, IEnumerable<ProductionRunSupplyModel> productionRunSupplies)
    {
        _productionBatch = productionBatch;
        // FirstOrDefault leaves a row's product model null when no run product has a matching id.
        // ToList fixes the rows at construction, so batch rows added to the entity later are not
        // shown.
        ProductionRunProductBatches = productionBatch.ProductionRunProductBatches
            .Select(pb => new ProductionRunProductBatchModel(pb, this, productionRunProducts.FirstOrDefault(p => p.Id == pb.ProductionRunProductId)))
            .ToList();
        ProductionRunSupplyBatches = productionBatch.ProductionRunSupplyBatches
            .Select(sb => new ProductionRunSupplyBatchModel(sb, this, productionRunSupplies.FirstOrDefault(s => s.Id == sb.ProductionRunSupplyId)))
            .ToList();
    }

    public Guid? Id => _productionBatch.Id;

    public Guid? ProductionRunId => _productionBatch.ProductionRunId;

    public string BatchCode => _productionBatch.BatchCode;

    public string TradeLotCode => _productionBatch.TradeLotCode;

    public DateTime? StartDateTime => _productionBatch.StartDateTime;

    public DateTime ProductionDate => _productionBatch.ProductionDate;

    public DateTime? BestBeforeDate => _productionBatch.BestBeforeDate;

    public Location? PackingCenterLocation => _productionBatch.PackingCenterLocation;

    public EggProductionSystem? EggProductionSystem => _productionBatch.EggProductionSystem;

    public bool FinishedGoodsConfirmed => _productionBatch.FinishedGoodsConfirmed;

    public bool ByproductsConfirmed => _productionBatch.ByproductsConfirmed;

    /// <summary>The batch is closed and waits for its finished goods and byproducts to be confirmed.</summary>
    public bool IsAwaitingConfirmation => _productionBatch.IsAwaitingConfirmation;

    /// <summary>
    /// For example, a closed batch whose finished goods are confirmed but whose byproducts are not
    /// gives false here and true for IsAwaitingByproductConfirmation.
    /// </summary>
    public bool IsAwaitingFinishedProductsConfirmation => IsAwaitingConfirmation && !FinishedGoodsConfirmed;

    public bool IsAwaitingByproductConfirmation => IsAwaitingConfirmation && !ByproductsConfirmed;

    /// <summary>
    /// All is true on an empty list, so a batch with no supply rows counts as fully confirmed.
    /// </summary>
    public bool AreAllSupplyBatchesConfirmed => ProductionRunSupplyBatches.All(sb => sb.IsConfirmed);

    public List<ProductionRunProductBatchModel> ProductionRunProductBatches { get; }

    public List<ProductionRunSupplyBatchModel> ProductionRunSupplyBatches { get; }
}
