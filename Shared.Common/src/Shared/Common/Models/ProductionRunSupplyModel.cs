using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>An egg supply of a production run, in the run's supply queue.</summary>
public class ProductionRunSupplyModel : ObservableObject
{
    private readonly ProductionRunSupply _productionRunSupply;

    public ProductionRunSupplyModel(ProductionRunSupply productionRunSupply)
    {
        _productionRunSupply = productionRunSupply;
    }

    public Guid? Id => _productionRunSupply.Id;

    public ProductionRunSupplyStatus? ProductionRunSupplyStatus => _productionRunSupply.ProductionRunSupplyStatus;

    public EggProductionSystem? EggProductionSystem => _productionRunSupply.EggProductionSystem;

    /// <summary>The supply queued to go next.</summary>
    public bool IsNext => _productionRunSupply.IsNext;

    public int SortOrder => _productionRunSupply.SortOrder;

    /// <summary>Header of the outer supply group: the supply's production system.</summary>
    public string ScopeGroupLabel => EggProductionSystem?.Name ?? string.Empty;
}
