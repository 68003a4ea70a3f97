/*
 * An employee's name and an optional link to a user id.
 */
namespace Shared.Common.Entities;

public class Employee
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? UserId { get; set; }
}
