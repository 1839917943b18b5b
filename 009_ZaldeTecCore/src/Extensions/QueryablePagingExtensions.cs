using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class QueryablePagingExtensions
{
    /// <summary> Получить пагинированный список сущностей. </summary>
    /// <param name="query">Запрос к БД</param>
    /// <param name="request">Запрос с пагинацией</param>
    public static PagedList<T> ToPagedList<T>(this IQueryable<T> query, IQueryPaging? request)
    {
        var result = query;

        // Paging applies only when PageSize is positive. A null request or non-positive size
        // returns every row, and a missing PageNumber means page 1.
        if (request?.PageSize is > 0)
        {
            var curPage = (request.PageNumber ?? 1) - 1;
            result = query.Skip(curPage * request.PageSize.Value).Take(request.PageSize.Value);
        }

        // TotalCount is taken from the unpaged query, so it is the full number of matches rather
        // than the page length.
        return new PagedList<T> { Data = result.ToList(), TotalCount = query.Count() };
    }

    /// <summary> Получить пагинированный список сущностей. </summary>
    /// <param name="query">Запрос к БД</param>
    /// <param name="request">Запрос с пагинацией</param>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query, IQueryPaging? request,
        CancellationToken cToken = default)
    {
        var result = query;

        if (request?.PageSize is > 0)
        {
            var curPage = (request.PageNumber ?? 1) - 1;
            result = query.Skip(curPage * request.PageSize.Value).Take(request.PageSize.Value);
        }

        // Awaited one after another because EF Core does not allow concurrent operations on one
        // context.
        return new PagedList<T>
        {
            Data = await result.ToListAsync(cToken),
            TotalCount = await query.CountAsync(cToken)
        };
    }
    
    /// <summary> Получить пагинированный список сущностей. </summary>
    /// <param name="query">Запрос к БД</param>
    /// <param name="pageNumber">Номер страницы (начиная с 1)</param>
    /// <param name="pageSize">Размер страницы (Quantity записей на странице)</param>
    public static PagedList<T> ToPagedList<T>(this IQueryable<T> query, int pageNumber, int pageSize)
    {
        // Inputs are clamped rather than rejected: page 0 or below becomes page 1, and size 0 or
        // below becomes 1. Page 3 with size 20 skips 40 rows and takes 20.
        pageNumber = Math.Max(pageNumber, 1) - 1;
        pageSize = Math.Max(pageSize, 1);    
        
        var result = query.Skip(pageNumber * pageSize).Take(pageSize);
        return new PagedList<T> { Data = result.ToList(), TotalCount = query.Count() };
    }

    /// <summary> Получить пагинированный список сущностей. </summary>
    /// <param name="query">Запрос к БД</param>
    /// <param name="pageNumber">Номер страницы (начиная с 1)</param>
    /// <param name="pageSize">Размер страницы (Quantity записей на странице)</param>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query, int pageNumber, int pageSize,
        CancellationToken cToken = default)
    {
        pageNumber = Math.Max(pageNumber, 1) - 1;
        pageSize = Math.Max(pageSize, 1);
        
        var result = query.Skip(pageNumber * pageSize).Take(pageSize);
        return new PagedList<T>
        {
            Data = await result.ToListAsync(cToken),
            TotalCount = await query.CountAsync(cToken)
        };
    }
}
