using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// One egg supply of a run in one batch, whose byproducts (dirty and cracked eggs) are confirmed, in DirtyUOM and
/// CrackedUOM. Equality stays by reference, so a reloaded row is a new selection.
/// </summary>
public class ProductionRunSupplyBatchModel : ObservableObject
{
    private readonly ProductionRunSupplyBatch _productionRunSupplyBatch;
    private UOM? _dirtyUOM;
    private UOM? _crackedUOM;

    public ProductionRunSupplyBatchModel(ProductionRunSupplyBatch productionRunSupplyBatch, ProductionBatchModel productionBatch, ProductionRunSupplyModel? productionRunSupply)
    {
        _productionRunSupplyBatch = productionRunSupplyBatch;
        ProductionBatch = productionBatch;
        ProductionRunSupply = productionRunSupply;
    }

    public Guid? Id => _productionRunSupplyBatch.Id;

    public ProductionBatchModel? ProductionBatch { get; }

    public ProductionRunSupplyModel? ProductionRunSupply { get; }

    public bool IsConfirmed => _productionRunSupplyBatch.IsConfirmed;

    public decimal DirtyQuantity => _productionRunSupplyBatch.DirtyQuantity;

    public decimal CrackedQuantity => _productionRunSupplyBatch.CrackedQuantity;

    public UOM? DirtyUOM
    {
        get => _dirtyUOM;
        set => SetProperty(ref _dirtyUOM, value);
    }

    public UOM? CrackedUOM
    {
        get => _crackedUOM;
        set => SetProperty(ref _crackedUOM, value);
    }
}
