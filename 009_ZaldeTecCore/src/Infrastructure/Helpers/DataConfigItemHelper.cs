/*
 * Builds dashboard filter items that require a field to be not null, using the strict not-null
 * filter type with an empty value list. The pair and item overloads pass an id and title to the
 * int/string overload.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.Core.Infrastructure.Helpers;
public static class DataConfigItemHelper
{
    public static DataConfigItem GetDimensionNotNullFilter(KeyValuePair<int, string> fieldData)
        => GetDimensionNotNullFilter(fieldData.Key, fieldData.Value);

    public static DataConfigItem GetDimensionNotNullFilter(DataConfigItem field) 
        => GetDimensionNotNullFilter(field.Properties.Id, field.Properties.Title);
    
    public static DataConfigItem GetDimensionNotNullFilter(int fieldId, string title)
        => new(ConfigValueType.filter, new()
        {
            FilterType = FilterType.notnullstrict,
            Title = title,
            Id = fieldId,
            Values = [],
        });
}
