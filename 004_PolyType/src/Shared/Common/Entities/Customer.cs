namespace Shared.Common.Entities;

public class Customer
{
    public Guid? Id { get; set; }
    public List<CustomerAddress> CustomerAddresses { get; set; } = [];
}
