namespace Shared.Common.Entities;

public class Employee
{
    public Guid? Id { get; set; }
    public Guid? UserId { get; set; }
}
