/*
 * A lot code with its product, type, production system, series and trade lot, plus an optional
 * producer code and dates.
 */
namespace Shared.Common.Entities;

public class Lot
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? LotTypeId { get; set; }
    public LotType? LotType { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? TradeLotId { get; set; }
    public TradeLot? TradeLot { get; set; }
    public string? EggProducerCode { get; set; }
    public DateTime? LayDate { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? BestBeforeDate { get; set; }
    /// <summary>
    /// Each Has flag is a separate property beside its nullable value, and nothing here keeps a
    /// flag and its value in step.
    /// </summary>
    public bool HasBestBeforeDate { get; set; }
    public bool HasEggProducerCode { get; set; }
    public bool HasLayDate { get; set; }
    public bool HasProductionDate { get; set; }
}
