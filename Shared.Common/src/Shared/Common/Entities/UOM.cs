/*
 * A unit of measure with its name, reference-unit flag, Factor and category, and an optional base
 * unit given by BaseUomId and its BaseUom navigation.
 */
namespace Shared.Common.Entities;

public class UOM
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsReferenceUnit { get; set; }
    public decimal Factor { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? BaseUomId { get; set; }
    public UOM? BaseUom { get; set; }
}
