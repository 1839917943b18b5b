/*
 * Turns an IQueryable into a PagedList that holds one page of data and the total count of the
 * unpaged query, in synchronous and EF Core async forms. Each call runs two queries: the page
 * first, then the count.
 */
using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class QueryablePagingExtensions
{
    public static PagedList<T> ToPagedList<T>(
        this IQueryable<T> query,
        IQueryPaging request)
    {
        IQueryable<T> pagingQuery = query;

        // Paging applies only when PageSize is at least 1; otherwise every row is loaded. A null
        // PageNumber means page 1, so PageNumber 3 with PageSize 10 skips 20 rows and takes 10.
        if (request is { PageSize: >= 1 })
        {
            int skip = (request.PageNumber ?? 1) - 1;
            pagingQuery = query.Skip(skip * request.PageSize!.Value).Take(request.PageSize.Value);
        }

        // TotalCount comes from the original query, not the paged one, so it counts every matching
        // row.
        PagedList<T> result = new()
        {
            Data = pagingQuery.ToList(),
            TotalCount = query.Count()
        };

        return result;
    }

    public static async Task<PagedList<T>> ToPagedListAsync<T>(
        this IQueryable<T> query,
        IQueryPaging request,
        CancellationToken cToken = default)
    {
        IQueryable<T> pagingQuery = query;

        if (request is { PageSize: >= 1 })
        {
            int skip = (request.PageNumber ?? 1) - 1;
            pagingQuery = query.Skip(skip * request.PageSize!.Value).Take(request.PageSize.Value);
        }

        PagedList<T> result = new()
        {
            Data = await pagingQuery.ToListAsync(cToken),
            TotalCount = await query.CountAsync(cToken)
        };

        return result;
    }

    /// <summary>
    /// Out-of-range arguments are clamped, not rejected: page 0 with size 0 becomes page 1 with
    /// size 1, which skips 0 rows and takes 1.
    /// </summary>
    public static PagedList<T> ToPagedList<T>(
        this IQueryable<T> query,
        int pageNumber,
        int pageSize)
    {
        IQueryable<T> pagingQuery = query;
        pageNumber = Math.Max(pageNumber, 1);
        // Converts the one-based page number into the number of pages to skip.
        pageNumber -= 1;
        pageSize = Math.Max(pageSize, 1);

        pagingQuery = query
            .Skip(pageNumber * pageSize)
            .Take(pageSize);

        PagedList<T> result = new()
        {
            Data = pagingQuery.ToList(),
            TotalCount = query.Count()
        };

        return result;
    }

    /// <summary>
    /// Uses the same clamping and skip arithmetic as the synchronous overload, and awaits the data
    /// and then the count on the same cancellation token.
    /// </summary>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(
        this IQueryable<T> query,
        int pageNumber,
        int pageSize,
        CancellationToken cToken = default)
    {
        pageNumber = Math.Max(pageNumber, 1);
        pageNumber -= 1;
        pageSize = Math.Max(pageSize, 1);

        IQueryable<T> pagingQuery = query
            .Skip(pageNumber * pageSize)
            .Take(pageSize);

        PagedList<T> result = new()
        {
            Data = await pagingQuery.ToListAsync(cToken),
            TotalCount = await query.CountAsync(cToken)
        };

        return result;
    }
}
