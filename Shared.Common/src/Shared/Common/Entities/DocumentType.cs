/*
 * A document type with code, description and operation kind, plus fixed ids for five known types.
 */
using Shared.Common.Enums;

namespace Shared.Common.Entities;

public class DocumentType
{
    /// <summary>
    /// Named by type codes as they stand; each id is built from a literal here, not read from
    /// stored data.
    /// </summary>
    public static readonly Guid ECId = new("00000000-0000-0000-0001-000000000001");
    public static readonly Guid EXId = new("00000000-0000-0000-0001-000000000002");
    public static readonly Guid RFId = new("00000000-0000-0000-0001-000000000003");
    public static readonly Guid RMId = new("00000000-0000-0000-0001-000000000004");
    public static readonly Guid CEId = new("00000000-0000-0000-0001-000000000008");

    public Guid? Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public OperationType OperationType { get; set; }
}
