/*
 * Egg size code and description, both empty by default.
 */
namespace Shared.Common.Entities;

public class EggSize
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
