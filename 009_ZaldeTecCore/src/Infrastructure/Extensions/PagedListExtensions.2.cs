/*
 * Converts PagedList instances between element types, either through AutoMapper or through a
 * delegate. It also holds an obsolete single-call pipeline that searches, sorts and pages an
 * IQueryable.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Query;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class PagedListExtensions
{
    /// <summary>
    /// Hands the whole conversion to the mapper, so the result depends on the mapper's
    /// configuration for the two PagedList types.
    /// </summary>
    public static PagedList<T2> Map<T, T2>(this PagedList<T> list, IMapper mapper)
        => mapper.Map<PagedList<T2>>(list);

    [Obsolete("Нужно использовать PagedList структуру без дополнительных преобразований")]
    public static async Task<PagedList<T>> ToPagedListAsync<T>(
        this IQueryable<T> source,
        int pageNumber,
        int pageSize,
        string searchText,
        IEnumerable<string> filtersProperties,
        IEnumerable<string> sortProperties = null,
        IEnumerable<string> ownerIds = null,
        CancellationToken cancellationToken = default)
    {
        // The search filter applies only when the text is non-empty, and sorting applies only when
        // sort properties are given; both use AddFilters and AddSorting.
        if (!string.IsNullOrEmpty(searchText))
        {
            source = source.AddFilters(filtersProperties, searchText, ownerIds);
        }

        if (sortProperties != null)
        {
            source = source.AddSorting(sortProperties);
        }

        // Counts after filtering but before paging. The page number is used as given, so page 2
        // with size 20 skips 20 rows.
        int count = await source.CountAsync(cancellationToken);
        List<T> items = await source
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        return new PagedList<T>(items, count, pageNumber, pageSize);
    }

    /// <summary>
    /// Projects Data eagerly with ToList and carries TotalCount over unchanged. A null list, null
    /// Data or null delegate throws.
    /// </summary>
    public static PagedList<DestinationType> Map<SourceType, DestinationType>(
        this PagedList<SourceType> sourceList,
        Func<SourceType, DestinationType> mapFunc)
    {
        ArgumentNullException.ThrowIfNull(sourceList);
        ArgumentNullException.ThrowIfNull(sourceList.Data);
        ArgumentNullException.ThrowIfNull(mapFunc);

        return new PagedList<DestinationType>
        {
            Data = sourceList.Data.Select(mapFunc).ToList(),
            TotalCount = sourceList.TotalCount
        };
    }
}
