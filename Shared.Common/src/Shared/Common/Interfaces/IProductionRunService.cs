using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface IProductionRunService
{
    Task<ProductionRun?> FindByIdAsync(Guid id, string[]? includes = null);

    Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);

    /// <summary>Returns the new box code.</summary>
    Task<string> ReportBoxLabeledSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin);

    Task ConfirmBoxAsync(Guid eggGraderId, string batchCode, string gtin, string boxCode);

    /// <summary>Returns the new box code.</summary>
    Task<string> ConfirmBoxSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin);

    /// <summary>Returns the new box code.</summary>
    Task<string> ConfirmBoxManualAsync(Guid productionRunId, Guid productionBatchId, string gtin);

    /// <summary>Reserves <paramref name="quantity"/> box codes and returns them.</summary>
    Task<List<string>> PreprintBoxesAsync(Guid productionRunId, Guid productionBatchId, string gtin, int quantity);

    Task ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId);

    Task ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId);

    /// <summary>Stores the product's packaging and next packaging.</summary>
    Task UpdateProductAsync(Guid productionRunProductId, Guid? productPackagingId, Guid? nextProductPackagingId);

    /// <summary>Stores the dirty and cracked egg quantities of a supply batch and, when <paramref name="confirm"/>, confirms it.</summary>
    Task ConfirmSupplyBatchAsync(Guid productionRunSupplyBatchId, decimal dirtyQuantity, decimal crackedQuantity, bool confirm);
}
