/*
 * Criteria for listing customers, holding only an optional active flag.
 */
namespace Shared.Common.Filters;

public class CustomerFilter
{
    public bool? IsActive { get; set; }
}
