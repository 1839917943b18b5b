/*
 * Handles security filters on a DataSet's IsDirect flag. CanHandle matches the attribute name, and
 * HandleAsync parses the values into a nullable-bool property filter and adds it to the context
 * against the IsDirect selector. The work is synchronous, so a completed task is returned.
 */
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class ConnectionTypeFilterHandler : ISecurityFilterHandler<DataSet>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == nameof(DataSet.IsDirect);
    }

    public Task HandleAsync(EntityFilterContext<DataSet> filterContext, SecurityFilter filter)
    {
        filterContext.Add(GetConnectionTypeFilter(filter), e => e.IsDirect);
        return Task.CompletedTask;
    }

    private static PropertyFilter<bool?> GetConnectionTypeFilter(SecurityFilter filter)
    {
        // Unlike the Id helpers, empty values throw here rather than producing an empty filter.
        if (filter.Values == null || filter.Values.Count <= 0)
        {
            throw new NotSupportedException("Фильтр по ConnectionType не поддерживает пустые значения");
        }

        var values = new List<bool?>();
        foreach (var value in filter.Values)
        {
            // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
            // whitespace allowed. Anything else, such as "1", throws.
            if (!bool.TryParse(value, out var enumValue))
            {
                throw new NotSupportedException($"Не удалось преобразовать значение '{value}' в логическое значение для фильтра по ConnectionType.");
            }
            values.Add(enumValue);
        }

        // eq and neq use only the first parsed value, so ["true","false"] with eq gives Equal =
        // true. in and notin take the whole array.
        return filter.FilterType switch
        {
            FilterType.eq => new PropertyFilter<bool?> { Equal = values[0] },
            FilterType.neq => new PropertyFilter<bool?> { NotEqual = values[0] },
            FilterType.@in => new PropertyFilter<bool?> { ContainsIn = values.ToArray() },
            FilterType.notin => new PropertyFilter<bool?> { NotContainsIn = values.ToArray() },
            _ => throw new NotSupportedException($"Фильтр типа '{filter.FilterType}' не поддерживается для ConnectionType.")
        };
    }
}
