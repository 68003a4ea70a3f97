/*
 * One batch of a production run at a packing centre: codes, dates, production system, confirmation
 * flags, and what products and supplies gave to it.
 */
namespace Shared.Common.Entities;

public class ProductionBatch
{
    public Guid? Id { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public Guid? ProductionRunId { get; set; }
    public string BatchCode { get; set; } = string.Empty;
    public string TradeLotCode { get; set; } = string.Empty;
    public DateTime? StartDateTime { get; set; }
    public DateTime ProductionDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    /// <summary>
    /// Three independent flags; nothing here ties the finished-goods and byproduct confirmations to
    /// the awaiting flag.
    /// </summary>
    public bool IsAwaitingConfirmation { get; set; }
    public bool FinishedGoodsConfirmed { get; set; }
    public bool ByproductsConfirmed { get; set; }
    public List<ProductionRunProductBatch> ProductionRunProductBatches { get; set; } = [];
    public List<ProductionRunSupplyBatch> ProductionRunSupplyBatches { get; set; } = [];
}
