namespace Shared.Common.Entities;

public class TerminalTemplate
{
    public Guid? Id { get; set; }
    public List<TerminalTemplateScreen> TerminalTemplateScreens { get; set; } = [];
}
