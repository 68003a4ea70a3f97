/*
 * A lot type identified by its code; ProductType links to it.
 */
namespace Shared.Common.Entities;

public class LotType
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
}
