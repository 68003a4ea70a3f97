/*
 * Links a template to one TerminalScreen, with a SortOrder position.
 */
namespace Shared.Common.Entities;

public class TerminalTemplateScreen
{
    public Guid? Id { get; set; }
    public Guid? TerminalScreenId { get; set; }
    public TerminalScreen? TerminalScreen { get; set; }
    public int SortOrder { get; set; }
}
