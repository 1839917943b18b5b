/*
 * Converts a security filter's string values into an integer collection filter for derived
 * handlers that filter on sets of Ids. Every value is parsed as an int before the filter type
 * chooses which collection-filter property receives the list, so one unparsable value aborts the
 * whole filter with an ArgumentException.
 */
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public abstract class CollectionFilterHandlerBase<T> : ResourceFilterHandlerBase<T>
{
    /// <summary>
    /// Построение фильтра для коллекции Id
    /// </summary>
    protected static CollectionFilter<int> GetIdsCollectionFilter(SecurityFilter securityFilter)
    {
        // Null or empty values return an empty CollectionFilter instead of failing, and in that
        // case the filter type is never checked.
        if (securityFilter.Values == null || securityFilter.Values.Count == 0)
        {
            return new CollectionFilter<int>();
        }

        var ids = new List<int>();
        foreach (var value in securityFilter.Values)
        {
            if (!int.TryParse(value, out var id))
            {
                throw new ArgumentException($"Не удалось преобразовать значение '{value}' в целое число для фильтра по коллекции Id.");
            }
            ids.Add(id);
        }

        // in and notin map to ContainsAny and NotContainsAny, while eq and neq pass the whole list
        // as Equal or NotEqual.
        return securityFilter.FilterType switch
        {
            FilterType.@in => new CollectionFilter<int> { ContainsAny = ids }, // Для ContainsIn используем ContainsAny
            FilterType.notin => new CollectionFilter<int> { NotContainsAny = ids }, // Для NotContainsIn используем NotContainsAny
            FilterType.eq => new CollectionFilter<int> { Equal = ids },
            FilterType.neq => new CollectionFilter<int> { NotEqual = ids },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для коллекции ID.")
        };
    }
}
