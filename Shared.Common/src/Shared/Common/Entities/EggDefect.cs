/*
 * An egg defect identified by its code, which defaults to empty.
 */
namespace Shared.Common.Entities;

public class EggDefect
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
