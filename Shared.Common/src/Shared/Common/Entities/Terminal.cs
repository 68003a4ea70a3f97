/*
 * A terminal's series, locations, grader and template, and the printer, report and copy count for
 * pallet and packaging labels.
 */
namespace Shared.Common.Entities;

public class Terminal
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
    public Guid? ComponentLocationId { get; set; }
    public Location? ComponentLocation { get; set; }
    public Guid? FinishedProductLocationId { get; set; }
    public Location? FinishedProductLocation { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? TerminalTemplateId { get; set; }
    /// <summary>
    /// Pallet label settings default to empty strings and zero copies, which would fail
    /// PrintOptions.IsValid; packaging label settings are nullable, so null marks them unset.
    /// </summary>
    public string PalletLabelPrinter { get; set; } = string.Empty;
    public string PalletLabelReport { get; set; } = string.Empty;
    public int PalletLabelNumCopies { get; set; }
    public string? PackagingLabelPrinter { get; set; }
    public string? PackagingLabelReport { get; set; }
    public int? PackagingLabelNumCopies { get; set; }
    /// <summary>
    /// The document type list starts empty, never null.
    /// </summary>
    public List<TerminalDocumentType> TerminalDocumentTypes { get; set; } = [];
}
