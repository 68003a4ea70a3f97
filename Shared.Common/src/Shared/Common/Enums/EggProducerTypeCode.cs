/*
 * Whether an egg producer is internal or external, as two values.
 */
namespace Shared.Common.Enums;

public enum EggProducerTypeCode
{
    Internal,
    External
}
