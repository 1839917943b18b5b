/*
 * Builds an integer property filter from a security filter's string values for derived Id
 * handlers. All values are parsed first, so a single non-integer value throws ArgumentException.
 * The filter type then decides whether the first value or the whole array is used.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public abstract class IdFilterHandlerBase<T> : ResourceFilterHandlerBase<T>
{
    /// <summary>
    /// Построение числового фильтра по Id
    /// </summary>
    protected static PropertyFilter<int> GetIdFilter(SecurityFilter securityFilter)
    {
        // No values give an empty PropertyFilter, and the filter type is left unchecked.
        if (securityFilter.Values == null || securityFilter.Values.Count == 0)
        {
            return new PropertyFilter<int>();
        }

        var values = new List<int>();
        foreach (var value in securityFilter.Values)
        {
            if (!int.TryParse(value, out var intValue))
            {
                throw new ArgumentException($"Не удалось преобразовать значение '{value}' в целое число для фильтра по Id.");
            }
            values.Add(intValue);
        }

        // gt, eq and neq read only the first value, so ["5","9"] with gt yields Greater = 5.
        return securityFilter.FilterType switch
        {
            FilterType.gt => new PropertyFilter<int> { Greater = values[0] },
            FilterType.eq => new PropertyFilter<int> { Equal = values[0] },
            FilterType.neq => new PropertyFilter<int> { NotEqual = values[0] },
            FilterType.@in => new PropertyFilter<int> { ContainsIn = values.ToArray() },
            FilterType.notin => new PropertyFilter<int> { NotContainsIn = values.ToArray() },
            _ => throw new NotSupportedException($"Фильтр типа '{securityFilter.FilterType}' не поддерживается для ID.")
        };
    }
}
