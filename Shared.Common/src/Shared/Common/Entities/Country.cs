/*
 * Only an id; CustomerAddress and Location refer to it through CountryId.
 */
namespace Shared.Common.Entities;

public class Country
{
    public Guid? Id { get; set; }
}
