/*
 * Handles security filters on a DataSource's type. It parses the string values into DataSourceType
 * enum values and builds a typed property filter, which Handle adds to the context against the
 * DataSourceType selector. It plugs into the base class by overriding Handle instead of
 * implementing HandleAsync itself.
 */
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class DataSourceTypeFilterHandler : ResourceFilterHandlerBase<DataSource>, ISecurityFilterHandler<DataSource>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "DataSourceType";
    }

    protected override void Handle(EntityFilterContext<DataSource> filterContext, SecurityFilter filter)
    {
        filterContext.Add(GetDataSourceTypeFilter(filter), e => e.DataSourceType);
    }

    private PropertyFilter<DataSourceType> GetDataSourceTypeFilter(SecurityFilter filter)
    {
        if (filter.Values == null || filter.Values.Count <= 0)
        {
            throw new NotSupportedException("Фильтр по DATASOURCE_TYPE не поддерживает пустые значения");
        }

        var values = new List<DataSourceType>();
        foreach (var value in filter.Values)
        {
            // A value that does not parse as a DataSourceType is skipped without an error, so the
            // list can be shorter than filter.Values. Enum.TryParse also accepts numeric strings.
            if (Enum.TryParse(value, out DataSourceType enumValue))
            {
                values.Add(enumValue);
            }
        }

        // eq and neq read only the first parsed value, while in and notin pass every parsed value
        // as an array.
        return filter.FilterType switch
        {
            FilterType.eq => new PropertyFilter<DataSourceType> { Equal = values[0] },
            FilterType.neq => new PropertyFilter<DataSourceType> { NotEqual = values[0] },
            FilterType.@in => new PropertyFilter<DataSourceType> { ContainsIn = values.ToArray() },
            FilterType.notin => new PropertyFilter<DataSourceType> { NotContainsIn = values.ToArray() },
            _ => throw new NotSupportedException($"Фильтр типа '{filter.FilterType}' не поддерживается для DATASOURCE_TYPE.")
        };
    }
}
