/*
 * The kinds of print target that PrintOptions carries in its PrinterType property.
 */
namespace Shared.Common.Dtos.Print;

public enum PrinterType
{
    System,
    Filesystem,
}
