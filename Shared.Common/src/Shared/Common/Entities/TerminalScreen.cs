/*
 * A terminal screen with its code, name and active flag.
 */
namespace Shared.Common.Entities;

public class TerminalScreen
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
