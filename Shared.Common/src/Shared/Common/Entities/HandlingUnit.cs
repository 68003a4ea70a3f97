/*
 * Identifier and identifier scheme, type, series and pack specification of one handling unit, with
 * a counter and dates.
 */
using Shared.Common.Enums;

namespace Shared.Common.Entities;

public class HandlingUnit
{
    public Guid? Id { get; set; }
    public string HandlingUnitIdentifier { get; set; } = string.Empty;
    public HandlingUnitIdentifierScheme HandlingUnitIdentifierScheme { get; set; }
    public Guid? HandlingUnitTypeId { get; set; }
    public int Counter { get; set; }
    public DateTime Date { get; set; }
    /// <summary>
    /// LocationCode and SeriesCode are plain text beside the links, and nothing here keeps
    /// SeriesCode equal to Series.Code.
    /// </summary>
    public string LocationCode { get; set; } = string.Empty;
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public string SeriesCode { get; set; } = string.Empty;
    public Guid? PackSpecId { get; set; }
    public PackSpec? PackSpec { get; set; }
    public DateTime CreatedAt { get; set; }
}
