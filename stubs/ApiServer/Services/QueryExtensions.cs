// Stand-in for the backend server: include paths as the client passes them.
using Microsoft.EntityFrameworkCore;

namespace ApiServer.Services;

public static class QueryExtensions
{
    /// <summary>An untracked query that loads each of the client's include paths with EF's Include(string).</summary>
    public static IQueryable<T> WithIncludes<T>(this IQueryable<T> query, string[]? includes) where T : class
    {
        return (includes ?? []).Aggregate(query.AsNoTracking(), (q, path) => q.Include(path));
    }
}
