/*
 * An egg production system identified by id and name.
 */
namespace Shared.Common.Entities;

public class EggProductionSystem
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
