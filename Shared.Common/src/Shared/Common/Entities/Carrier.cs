/*
 * Only an id; Document points at it through CarrierId and Carrier.
 */
namespace Shared.Common.Entities;

public class Carrier
{
    public Guid? Id { get; set; }
}
