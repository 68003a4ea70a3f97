/*
 * A company record with an id and a GS1 prefix that is empty by default.
 */
namespace Shared.Common.Entities;

public class Company
{
    public Guid? Id { get; set; }
    public string GS1Prefix { get; set; } = string.Empty;
}
