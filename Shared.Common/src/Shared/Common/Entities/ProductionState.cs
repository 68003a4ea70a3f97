/*
 * A production state code with a sort position.
 */
namespace Shared.Common.Entities;

public class ProductionState
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
