/*
 * A series identified by its code, empty until set.
 */
namespace Shared.Common.Entities;

public class Series
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
