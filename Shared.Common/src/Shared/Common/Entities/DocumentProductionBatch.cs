/*
 * Links a document to one production batch through its DocumentProductionBatches list.
 */
namespace Shared.Common.Entities;

public class DocumentProductionBatch
{
    public Guid? Id { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
}
