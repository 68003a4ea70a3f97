/*
 * A driver's name with optional links by id to a vehicle and an employee.
 */
namespace Shared.Common.Entities;

public class Driver
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? VehicleId { get; set; }
    public Guid? EmployeeId { get; set; }
}
