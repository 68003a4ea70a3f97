/*
 * A production run status identified by its code.
 */
namespace Shared.Common.Entities;

public class ProductionRunStatus
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
