/*
 * The direction of an operation, incoming or outgoing, as two values.
 */
namespace Shared.Common.Enums;

public enum OperationType
{
    Incoming,
    Outgoing
}
