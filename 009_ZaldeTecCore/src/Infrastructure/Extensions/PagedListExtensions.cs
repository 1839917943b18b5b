using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query;

namespace ZaldeTec.Core.Infrastructure.Extensions;

/// <summary>
/// Res: 
/// <list type="bullet">
/// <item>https://www.c-sharpcorner.com/article/paging-with-net-6-0-and-entity-framework-core-queryable-extensions-topagedl/</item>
/// </list>
/// </summary>
public static class PagedListExtensions
{
    /// <summary>
    /// The mapper converts the whole PagedList, so it needs a mapping between the two PagedList
    /// types, not only between T and T2.
    /// </summary>
    public static PagedList<T2> Map<T, T2>(this PagedList<T> list, IMapper mapper)
    {
        // ProjectTo<T1>(mapper.ConfigurationProvider) doesn't work, must be IMapper
        // AutoMapper will somehow discover all registered mapping pairs and load all mappings instantiated to int and keep it loaded, even if not used (if you use projections).
        // So it will conflict with already existant, when you instiate ProjectTo explicitly with int, uint, double, etc, but already had some other mapping loaded somewhere before.
        return mapper.Map<PagedList<T2>>(list);
    }

    /// <summary>
    /// <b>Нужно использовать PagedList структуру без дополнительных преобразований</b><br/>
    /// Производит конвертацию IQueryable в PagedList.<br/>
    /// Есть риск преждевременной загрузки в память тяжелого IQueriable запроса, так что возвращаем MediatR запрос PagedList структуру
    /// без дополнительных преобразований во внешнем вызывающем коде с приведением
    /// </summary>
    /// <param name="filtersProperties">Properties which the filter will be applied to</param>
    /// <param name="ownerIds">Filter properties to filter allowed to be viewed by user </param>
    [Obsolete("Нужно использовать PagedList структуру без дополнительных преобразований")]
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageNumber, int pageSize, string searchText, IEnumerable<string> filtersProperties, IEnumerable<string> sortProperties = null, IEnumerable<string> ownerIds = null, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrEmpty(searchText))
        {
            // filtersProperties must be non-null on this path.
            source = source.AddFilters(filtersProperties, searchText, ownerIds: ownerIds);
        }
        else if (ownerIds != null)
        {
            // With no search text but an owner list, only the owner restriction is applied.
            source = source.AddFilters(Enumerable.Empty<string>(), searchText, ownerIds: ownerIds);
        }

        // Without sort properties, page order is whatever the database returns, so pages can
        // overlap between calls.
        if (sortProperties != null)
        {
            source = source.AddSorting(sortProperties);
        }

        // Counted after filtering and before Skip/Take, so TotalCount is the size of the whole
        // filtered set, not of the page.
        int totalCount = await source.CountAsync(cancellationToken);
        // pageNumber is 1-based: page 3 with pageSize 20 skips 40 rows and takes up to 20.
        var result = await source.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);

        return new PagedList<T>(result, totalCount, pageNumber, pageSize);
    }

    /// <summary>
    /// Является оберткой над Select и ToList<DestinationType>
    /// </summary>
    public static PagedList<DestinationType> Map<SourceType, DestinationType>(this PagedList<SourceType> sourceList, Func<SourceType, DestinationType> mapFunc)
    {
        ArgumentNullException.ThrowIfNull(sourceList);
        ArgumentNullException.ThrowIfNull(sourceList.Data);
        ArgumentNullException.ThrowIfNull(mapFunc);

        var result = new PagedList<DestinationType>()
        {
            TotalCount = sourceList.TotalCount,
            Data = sourceList.Data.Select(mapFunc).ToList()
        };

        return result;
    }
}
