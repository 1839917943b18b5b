/*
 * Converts service-layer filter groups and field config properties into the older dashboard item
 * serialization types, as extension methods. The two filter mappers keep the grouping: each
 * FilterGroupServiceModel becomes one inner list, and each of its filters becomes one entry built
 * from its DimensionFilter. The config item mappers choose a target by the runtime type of the
 * properties and tag the result as either a formula or a field.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Repositories.Extension;

public static class MapToOldModel
{
    /// <summary>
    /// Returns null for a null list. Only the outer list is checked for null, so each group's
    /// FilterList must be non-null. The filter's join type is not carried into this shape.
    /// </summary>
    public static List<List<DataConfigItem>> MapToDataFilterDataConfigItem(this List<FilterGroupServiceModel> filter)
    {
        if (filter == null) return null;
        return filter.Select(group =>
                group.FilterList.Select(filterServiceModel =>
                        new DataConfigItem(ConfigValueType.filter,
                            new DataConfigItemProperties()
                            {
                                Id = filterServiceModel.DimensionFilter.DataSetFieldId,
                                Values = filterServiceModel.DimensionFilter.Values,
                                FilterType = filterServiceModel.DimensionFilter.FilterType,
                                Title = filterServiceModel.DimensionFilter.FilterTitle,
                            }))
                    .ToList())
            .ToList();
    }

    /// <summary>
    /// Uses the same grouping as MapToDataFilterDataConfigItem, but marks every entry with the
    /// DashboardItem filter category and keeps the filter's JoinType. For example, two groups
    /// holding three and one filters yield inner lists of three and one.
    /// </summary>
    public static List<List<DataFilterProperties>> MapToDashboardItemDataFilterProperties(this List<FilterGroupServiceModel> filters)
    {
        if (filters == null) return null;

        return filters.Select(group =>
                group.FilterList.Select(filterServiceModel =>
                        new DataFilterProperties(new DataFilters()
                        {
                            Id = filterServiceModel.DimensionFilter.DataSetFieldId,
                            Values = filterServiceModel.DimensionFilter.Values,
                            FilterType = filterServiceModel.DimensionFilter.FilterType,
                            Title = filterServiceModel.DimensionFilter.FilterTitle,
                            FilterCategory = FilterCategory.DashboardItem,
                            Join = filterServiceModel.JoinType
                        }))
                    .ToList())
            .ToList();
    }

    public static DataConfigItem MapToDataConfigItem(this AbstractFieldDataConfigItemProperties itemProperties)
    {
        // Any other subtype throws ArgumentOutOfRangeException. A null argument matches only the
        // discard and throws the same.
        return itemProperties switch
        {
            DimensionDataConfigItemProperties dimension => dimension.MapToDataConfigItem(),
            MeasureFormulaDataConfigItemProperties measure => measure.MapToDataConfigItem(),
            _ => throw new ArgumentOutOfRangeException(nameof(itemProperties)),
        };
    }

    /// <summary>
    /// A null Id becomes 0 rather than failing. The SQL mode flag and formula text are copied along
    /// with the title.
    /// </summary>
    public static DataConfigItem MapToDataConfigItem(this MeasureFormulaDataConfigItemProperties measureFormula)
    {
        return new DataConfigItem(ConfigValueType.formula,
            new DataConfigItemProperties()
            {
                Id = measureFormula.Id.GetValueOrDefault(),
                Title = measureFormula.Title,
                IsSqlMode=measureFormula.IsSqlMode,
                Formula=measureFormula.Formula

            });
    }
    /// <summary>
    /// Unlike the measure formula mapping, a null Id throws InvalidOperationException from .Value.
    /// </summary>
    public static DataConfigItem MapToDataConfigItem(this DimensionDataConfigItemProperties dimension)
    {
        return new DataConfigItem(ConfigValueType.field,
            new DataConfigItemProperties()
            {
                Id = dimension.Id!.Value,
                Title = dimension.Title,
            });
    }
}
