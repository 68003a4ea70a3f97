/*
 * The four kinds of document line: receipt, issue, component and finished product.
 */
namespace Shared.Common.Enums;

public enum DocumentLineType
{
    Receipt,
    Issue,
    Component,
    FinishedProduct
}
