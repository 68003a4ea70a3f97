/*
 * A named template that lists its terminal screens as TerminalTemplateScreen entries.
 */
namespace Shared.Common.Entities;

public class TerminalTemplate
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<TerminalTemplateScreen> TerminalTemplateScreens { get; set; } = [];
}
