/*
 * Only an id; Product links to it through StockTrackingTypeId.
 */
namespace Shared.Common.Entities;

public class StockTrackingType
{
    public Guid? Id { get; set; }
}
