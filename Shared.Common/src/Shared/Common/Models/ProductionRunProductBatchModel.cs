using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// One product of a run in one batch: Quantity counts the confirmed boxes, ReportedQuantity the labelled ones.
/// Equality stays by reference, so a reloaded row is a new selection.
/// </summary>
public class ProductionRunProductBatchModel : ObservableObject
{
    private readonly ProductionRunProductBatch _productionRunProductBatch;

    public ProductionRunProductBatchModel(ProductionRunProductBatch productionRunProductBatch, ProductionBatchModel productionBatch, ProductionRunProductModel? productionRunProduct)
    {
        _productionRunProductBatch = productionRunProductBatch;
        ProductionBatch = productionBatch;
        ProductionRunProduct = productionRunProduct;
        ProductionRunBoxes = productionRunProductBatch.ProductionRunBoxes.Select(b => new ProductionRunBoxModel(b)).ToList();
    }

    public Guid? Id => _productionRunProductBatch.Id;

    public ProductionBatchModel? ProductionBatch { get; }

    public ProductionRunProductModel? ProductionRunProduct { get; }

    public decimal Quantity => _productionRunProductBatch.Quantity;

    public decimal ReportedQuantity => _productionRunProductBatch.ReportedQuantity;

    public List<ProductionRunBoxModel> ProductionRunBoxes { get; }
}
