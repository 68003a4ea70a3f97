/*
 * A user identified by an optional Guid id and a name.
 */
namespace Shared.Common.Entities;

public class User
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
