/*
 * Converts filter groups and data-config field properties into the older dashboard item model, for
 * the data-filter and formula/id config item shapes. In the filter methods, each
 * FilterGroupServiceModel becomes one inner list, and each of its filters is copied from
 * DimensionFilters into a DataConfigItem or DataFilterProperties. Abstract field properties are
 * dispatched by runtime type to the typed overloads, which wrap them as Formula or Id config
 * items. A null input list gives null rather than an empty list, and no state is shared between
 * calls.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Repositories.Extension
{
    public static class MapToOldModel
    {
        /// <summary>
        /// Dies wird nicht mehr benötigt, da die Daten als KAPSELN abgespeichert werden.
        /// Alte zugriffe werden noch vom EVVIVIO.BI Update besttigung benötigt, kann aber danach enfernt werden.
        /// </summary>
        public static List<List<DataConfigItem>> MapToDataFilterDataConfigItem(this List<FilterGroupServiceModel> filter)
        {
            // A null list returns null, so callers must handle null as well as empty results.
            if (filter is null) { return null; }

            // Group order and filter order are kept, and an empty group yields an empty inner
            // list; IsSqlMode is set to null because plain data filters carry no SQL mode.
            return filter.Select(group => group.FilterList.Select(filterServiceModel => new DataConfigItem(ConfigValueType.DataFilter, new DataConfigItemProperties
            {
                Id = filterServiceModel.DimensionFilters.DataSetFieldId,
                Values = filterServiceModel.DimensionFilters.Values,
                FilterType = filterServiceModel.DimensionFilters.FilterType,
                Title = filterServiceModel.DimensionFilters.FilterTitle,
                IsSqlMode = null,
            })).ToList()).ToList();
        }

        public static List<List<DataFilterProperties>> MapToDashboardItemDataFilterProperties(this List<FilterGroupServiceModel> filters)
        {
            // Same nesting as above, but every produced filter is tagged FilterCategory.Dimension.
            if (filters is null) { return null; }

            return filters.Select(group => group.FilterList.Select(filterServiceModel => new DataFilterProperties(new DataFilters
                    {
                        Id = filterServiceModel.DimensionFilters.DataSetFieldId,
                        Values = filterServiceModel.DimensionFilters.Values,
                        FilterType = filterServiceModel.DimensionFilters.FilterType,
                        Title = filterServiceModel.DimensionFilters.FilterTitle,
                        FilterCategory = FilterCategory.Dimension
                    }))
                    .ToList())
                .ToList();
        }

        /// <summary>
        /// A null argument matches neither type pattern and reaches the discard arm, so it throws
        /// ArgumentOutOfRangeException just like an unsupported subtype.
        /// </summary>
        public static DataConfigItem MapToDataConfigItem(this AbstractFieldDataConfigItemProperties itemProperties) => itemProperties switch
        {
            DimensionDataConfigItemProperties dimension => dimension.MapToDataConfigItem(),
            MeasureFormulaDataConfigItemProperties measureFormula => measureFormula.MapToDataConfigItem(),
            _ => throw new ArgumentOutOfRangeException(nameof(itemProperties))
        };

        public static DataConfigItem MapToDataConfigItem(this MeasureFormulaDataConfigItemProperties measureFormula) => new(ConfigValueType.Formula,
            new DataConfigItemProperties
            {
                Id = measureFormula.Id ?? 0,
                Title = measureFormula.Title,
                IsSqlMode = measureFormula.IsSqlMode,
                Formula = measureFormula.Formula
            });

        public static DataConfigItem MapToDataConfigItem(this DimensionDataConfigItemProperties dimension) => new(ConfigValueType.Id,
            new DataConfigItemProperties
            {
                Id = dimension.Id.Value,
                Title = dimension.Title,
            });

    }
}
