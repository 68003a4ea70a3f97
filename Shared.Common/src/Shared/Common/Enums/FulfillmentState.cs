/*
 * How far something is shipped: not at all, partly or completely.
 */
namespace Shared.Common.Enums;

public enum FulfillmentState
{
    NotShipped,
    Partial,
    Complete
}
