namespace Shared.Common.Models;

/// <summary>One page of items; pages are counted from 1.</summary>
public class PaginatedResult<T>
{
    public List<T> Items { get; set; } = [];

    public int CurrentPage { get; set; }

    public int TotalPages { get; set; }
}
