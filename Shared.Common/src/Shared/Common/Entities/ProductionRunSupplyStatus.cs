/*
 * A production run supply status identified by its code.
 */
namespace Shared.Common.Entities;

public class ProductionRunSupplyStatus
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
