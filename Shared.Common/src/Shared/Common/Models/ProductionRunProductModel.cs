using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>A product made in a production run, with its packaging now and the packaging queued after it.</summary>
public class ProductionRunProductModel : ObservableObject
{
    private readonly ProductionRunProduct _productionRunProduct;
    private bool _hasReplenishments;

    public ProductionRunProductModel(ProductionRunProduct productionRunProduct, ProductionRunModel productionRun)
    {
        _productionRunProduct = productionRunProduct;
        ProductionRun = productionRun;
    }

    public Guid? Id => _productionRunProduct.Id;

    public Guid? ProductionRunId => _productionRunProduct.ProductionRunId;

    public ProductionRunModel ProductionRun { get; }

    public Product? Product => _productionRunProduct.Product;

    public BOM? BOM => _productionRunProduct.BOM;

    public ProductPackaging? ProductPackaging
    {
        get => _productionRunProduct.ProductPackaging;
        set => SetProperty(_productionRunProduct.ProductPackaging, value, _productionRunProduct, (p, v) =>
        {
            p.ProductPackaging = v;
            p.ProductPackagingId = v?.Id;
        });
    }

    public ProductPackaging? NextProductPackaging
    {
        get => _productionRunProduct.NextProductPackaging;
        set => SetProperty(_productionRunProduct.NextProductPackaging, value, _productionRunProduct, (p, v) =>
        {
            p.NextProductPackaging = v;
            p.NextProductPackagingId = v?.Id;
        });
    }

    public ProductionState? ProductionState => _productionRunProduct.ProductionState;

    /// <summary>The state's rank; the higher, the further on (the screens sort it descending).</summary>
    public int StateSortOrder => ProductionState?.SortOrder ?? 0;

    public DateTime? StartDate => _productionRunProduct.StartDate;

    public bool IsManual => _productionRunProduct.IsManual;

    public bool IsNotDraft => ProductionState?.Code != "draft";

    /// <summary>Not finished: the run still makes or will make it.</summary>
    public bool IsActive => ProductionState?.Code != "finished";

    /// <summary>The packaging's materials are in place at the grader (see ProductionReplenishmentService).</summary>
    public bool HasReplenishments
    {
        get => _hasReplenishments;
        set => SetProperty(ref _hasReplenishments, value);
    }
}
