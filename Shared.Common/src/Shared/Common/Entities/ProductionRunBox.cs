/*
 * One box code of a product batch, with a confirmed flag and an optional labelling time.
 */
namespace Shared.Common.Entities;

public class ProductionRunBox
{
    public Guid? Id { get; set; }
    public string BoxCode { get; set; } = string.Empty;
    public Guid? ProductionRunProductBatchId { get; set; }
    public bool IsConfirmed { get; set; }
    public DateTime? LabeledAt { get; set; }
}
