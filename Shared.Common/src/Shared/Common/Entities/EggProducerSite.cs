/*
 * A producer site's code and its linked egg production system.
 */
namespace Shared.Common.Entities;

public class EggProducerSite
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
}
