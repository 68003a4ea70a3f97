/*
 * One address of a customer, holding only its country link.
 */
namespace Shared.Common.Entities;

public class CustomerAddress
{
    public Guid? Id { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
}
