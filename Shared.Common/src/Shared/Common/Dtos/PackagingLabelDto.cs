/*
 * Holds the values for one box label as plain settable properties; nothing here formats or checks
 * them, so every string starts empty rather than null and both dates start at DateTime.MinValue
 * until assigned.
 */
namespace Shared.Common.Dtos;

/// <summary>The fields printed on a packaging (box) label.</summary>
public class PackagingLabelDto
{
    public string ProductName { get; set; } = string.Empty;

    public string PackingCenterCode { get; set; } = string.Empty;

    public string PackingCenterName { get; set; } = string.Empty;

    public string EggGradeCode { get; set; } = string.Empty;

    public string SizesCode { get; set; } = string.Empty;

    public string SizesDescription { get; set; } = string.Empty;

    /// <summary>
    /// Not nullable, so a label built without setting this date reads DateTime.MinValue rather than
    /// null.
    /// </summary>
    public DateTime PackingDate { get; set; }

    public DateTime BestBeforeDate { get; set; }

    public string LotCode { get; set; } = string.Empty;

    public string TradeLotCode { get; set; } = string.Empty;

    public decimal Quantity { get; set; }

    public string Gtin { get; set; } = string.Empty;

    public string BoxCode { get; set; } = string.Empty;

    public string GradingOperatorCode { get; set; } = string.Empty;

    public string PackingOperatorCode { get; set; } = string.Empty;

    public string ProductionBatchDocumentCode { get; set; } = string.Empty;

    public string OperatorCode { get; set; } = string.Empty;
}
