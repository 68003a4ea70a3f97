/*
 * A product type with code, name and lot type, plus fixed ids for three known types.
 */
namespace Shared.Common.Entities;

public class ProductType
{
    /// <summary>
    /// Fixed ids built from literals, so they do not depend on stored data.
    /// </summary>
    public static readonly Guid RawEggId = new("00000000-0000-0000-0003-000000000001");
    public static readonly Guid GradedEggId = new("00000000-0000-0000-0003-000000000002");
    public static readonly Guid PackagedEggId = new("00000000-0000-0000-0003-000000000003");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid? LotTypeId { get; set; }
    public LotType? LotType { get; set; }
}
