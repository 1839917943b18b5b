/*
 * Executes a query as one page plus the total match count, in sync and async forms. The
 * IQueryPaging overloads page only when PageSize is above zero and otherwise return every row. The
 * int overloads always page, raising the page number and size to at least 1. Each variant runs two
 * queries: the Skip/Take page and a Count over the unpaged query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Extensions;

public static class QueryablePagingExtensions
{
    public static PagedList<T> ToPagedList<T>(this IQueryable<T> query,
        IQueryPaging? request
        )
    {
        var dataQuery = query;
        // A null request, or a PageSize that is null or not positive, skips paging and loads all
        // rows.
        if (request is { PageSize: > 0 })
        {
            // PageNumber - 1 потому что для клиен1та начало с 1
            var pageNum = Math.Max(request.PageNumber ?? 1, 1) - 1;
            // PageNumber 3 with PageSize 20 gives pageNum 2, so the query skips 40 rows and takes
            // 20. A null or non-positive PageNumber is treated as page 1.
            dataQuery = query.Skip(pageNum * request.PageSize.Value).Take(request.PageSize.Value);
        }
        return new PagedList<T>
        {
            Data = dataQuery.ToList(),
            // IMPORTANT: Count всего query, а не dataQuery после Skip/Take
            TotalCount = query.Count()
        };
    }

    
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query,
        IQueryPaging? request,
        CancellationToken cToken = default
    )
    {
        var dataQuery = query;
        if (request is { PageSize: > 0 })
        {
            // PageNumber - 1 потому что для клиен1та начало с 1
            var pageNum = Math.Max(request.PageNumber ?? 1, 1) - 1;
            dataQuery = query.Skip(pageNum * request.PageSize.Value).Take(request.PageSize.Value);
        }
        return new PagedList<T>
        {
            Data = await dataQuery.ToListAsync(cToken),
            // IMPORTANT: Count всего query, а не dataQuery после Skip/Take
            TotalCount = await query.CountAsync(cToken)
        };
    }


    public static PagedList<T> ToPagedList<T>(this IQueryable<T> query, int pageNumber, int pageSize)
    {
        pageNumber = Math.Max(pageNumber, 1) - 1;
        // A page size of 0 or below becomes 1, so these overloads return at most pageSize rows.
        pageSize = Math.Max(pageSize, 1);
        var dataQuery = query.Skip(pageNumber * pageSize).Take(pageSize);
        return new PagedList<T>()
        {
            Data = dataQuery.ToList(),
            TotalCount = query.Count()
        };
    }

    /// <summary>
    /// Awaits the page query before the count query, so the two run one after the other.
    /// </summary>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query, int pageNumber, int pageSize, CancellationToken cToken = default)
    {
        pageNumber = Math.Max(pageNumber, 1) - 1;
        pageSize = Math.Max(pageSize, 1);
        var dataQuery = query.Skip(pageNumber * pageSize).Take(pageSize);
        return new PagedList<T>()
        {
            Data = await dataQuery.ToListAsync(cToken),
            TotalCount = await query.CountAsync(cToken)
        };
    }
}
