/*
 * A location with code, name, country, producer site and packing-centre code; ParentId and Parent
 * point at another location, so locations can form a hierarchy of any depth.
 */
namespace Shared.Common.Entities;

public class Location
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public Location? Parent { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
    public Guid? EggProducerSiteId { get; set; }
    public EggProducerSite? EggProducerSite { get; set; }
    public string PackingCentreCode { get; set; } = string.Empty;
    public int? EggGraderTrackNum { get; set; }
}
