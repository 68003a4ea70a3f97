using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A production run as the production screens show it. The children are built once: each product batch and supply
/// batch holds the same <see cref="ProductionBatchModel"/> instance as its batch, the same product model as
/// <see cref="ProductionRunProducts"/> and the same supply model as <see cref="ProductionRunSupplies"/>, so rows group
/// and count by reference. A change of a product, supply or batch is raised again by the matching event, with the
/// child as sender.
/// </summary>
public class ProductionRunModel : ObservableObject
{
    private readonly ProductionRun _productionRun;
    private EggGraderModel? _eggGrader;

    public ProductionRunModel() : this(new ProductionRun())
    {
    }

    public ProductionRunModel(ProductionRun productionRun)
    {
        _productionRun = productionRun;
        _eggGrader = productionRun.EggGrader == null ? null : new EggGraderModel(productionRun.EggGrader);

        ProductionRunProducts = new(productionRun.ProductionRunProducts.Select(p => new ProductionRunProductModel(p, this)));
        ProductionRunSupplies = new(productionRun.ProductionRunSupplies.Select(s => new ProductionRunSupplyModel(s)));
        // A batch stays active until both its finished goods and its byproducts are confirmed.
        ActiveProductionBatches = new(productionRun.ProductionBatches
            .Where(b => !(b.FinishedGoodsConfirmed && b.ByproductsConfirmed))
            .Select(b => new ProductionBatchModel(b, ProductionRunProducts, ProductionRunSupplies)));

        foreach (var product in ProductionRunProducts)
        {
            product.PropertyChanged += ProductionRunProduct_PropertyChanged;
        }
        foreach (var supply in ProductionRunSupplies)
        {
            supply.PropertyChanged += ProductionRunSupply_PropertyChanged;
        }
        foreach (var batch in ActiveProductionBatches)
        {
            batch.PropertyChanged += ProductionBatch_PropertyChanged;
        }

        RefreshActiveProductionRunProducts();
        ProductionRunProducts.CollectionChanged += ProductionRunProducts_CollectionChanged;
    }

    public event PropertyChangedEventHandler? ProductionBatchPropertyChanged;

    public event PropertyChangedEventHandler? ProductionRunProductPropertyChanged;

    public event PropertyChangedEventHandler? ProductionRunSupplyPropertyChanged;

    public Guid? Id => _productionRun.Id;

    public EggGraderModel? EggGrader
    {
        get => _eggGrader;
        set => SetProperty(ref _eggGrader, value);
    }

    public ProductionRunStatus? ProductionRunStatus
    {
        get => _productionRun.ProductionRunStatus;
        set => SetProperty(_productionRun.ProductionRunStatus, value, _productionRun, (r, v) => r.ProductionRunStatus = v);
    }

    public Location? DestinationLocation => _productionRun.DestinationLocation;

    public ObservableCollection<ProductionRunProductModel> ProductionRunProducts { get; }

    /// <summary>The products that are not finished, as the same instances as in <see cref="ProductionRunProducts"/>. The instance never changes.</summary>
    public ObservableCollection<ProductionRunProductModel> ActiveProductionRunProducts { get; } = [];

    public ObservableCollection<ProductionRunSupplyModel> ProductionRunSupplies { get; }

    public ObservableCollection<ProductionBatchModel> ActiveProductionBatches { get; }

    private void RefreshActiveProductionRunProducts()
    {
        ActiveProductionRunProducts.Clear();
        foreach (var product in ProductionRunProducts.Where(p => p.IsActive))
        {
            ActiveProductionRunProducts.Add(product);
        }
    }

    private void ProductionRunProducts_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (ProductionRunProductModel product in e.OldItems ?? Array.Empty<ProductionRunProductModel>())
        {
            product.PropertyChanged -= ProductionRunProduct_PropertyChanged;
        }
        foreach (ProductionRunProductModel product in e.NewItems ?? Array.Empty<ProductionRunProductModel>())
        {
            product.PropertyChanged += ProductionRunProduct_PropertyChanged;
        }

        RefreshActiveProductionRunProducts();
    }

    private void ProductionRunProduct_PropertyChanged(object? sender, PropertyChangedEventArgs e) => ProductionRunProductPropertyChanged?.Invoke(sender, e);

    private void ProductionRunSupply_PropertyChanged(object? sender, PropertyChangedEventArgs e) => ProductionRunSupplyPropertyChanged?.Invoke(sender, e);

    private void ProductionBatch_PropertyChanged(object? sender, PropertyChangedEventArgs e) => ProductionBatchPropertyChanged?.Invoke(sender, e);
}
