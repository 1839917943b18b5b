/*
 * Converts dashboard item data-config objects into repository and service models. Measure formula
 * properties become either a plain formula model or a public-measure model, depending on whether
 * they carry an expression id. Dimension properties become plain or drilled dimension models.
 * MapFlatDataConfigToFields walks a keyed flat config and splits dimensions from measures. It
 * classifies each entry through the typed data config, explicit measure-type overrides or extra
 * hints, then stamps the key, item id and order on each result. Lists of filter lists map to
 * filter groups whose members carry a join type that defaults to AND.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.Dashboard.Item;
using static ZaldeTec.Core.Infrastructure.Extensions.EnumExtensions;

namespace ZaldeTec.Repositories.Extension
{
    /// <summary>
    /// Map classes to repository models
    /// </summary>
    public static class MapToRepositoryModel
    {
        /// <summary>
        /// Map measure formula to IFieldRepositoryModel
        /// </summary>
        public static IMeasureRepositoryModel MapToIFieldRepositoryModel ( this MeasureFormulaDataConfigItemProperties model )
        {
            //if publicMeasure -> ExpressionId != null
            if ( !model.Id.HasValue || model.Id == 0 )
            {
                // An Id that is null or zero yields a plain formula model. The result's Id comes
                // from DashboardItemFieldId, which becomes 0 when absent.
                return new MeasureFormulaRepositoryModel
                {
                    Formula = model.Formula,
                    Id = model.DashboardItemFieldId.GetValueOrDefault(),
                    Title = model.Title,
                    IsSqlMode = model.IsSqlMode,
                };
            }
            else
            {
                // Only a nonzero Id reaches here, so the null-forgiving Value is backed by the
                // check above, and that Id becomes ExpressionId.
                return new PublicMeasureRepositoryModel
                {
                    Formula = model.Formula,
                    Id = model.DashboardItemFieldId.GetValueOrDefault(),
                    Title = model.Title,
                    IsSqlMode = model.IsSqlMode,
                    ExpressionId = model.Id!.Value,
                };
            }
        }

        /// <summary>
        /// Convert dimension dashboard item properties
        /// </summary>
        public static DimensionRepositoryModel MapToDimensionRepositoryModel ( this DimensionDataConfigItemProperties model )
        {
            // DataSetFieldIds holds the single data-set field id when one is present, and is null
            // rather than an empty list otherwise.
            return new DimensionRepositoryModel
            {
                Id = model.DashboardItemFieldId.GetValueOrDefault(),
                Title = model.Title,
                DataSetFieldIds = model.Id.HasValue ? [
                    model.Id.Value
                ] : null,
            };
        }
        /// <summary>
        /// Convert dimension dashboard item properties
        /// </summary>
        public static DrilledDimensionRepositoryModel MapToDrilledDimensionRepositoryModel (
            this DimensionDataConfigItemProperties model
        )
        {
            // The mapping matches MapToDimensionRepositoryModel and differs only in the produced
            // type, so the caller picks the type from IsDrillField.
            return new DrilledDimensionRepositoryModel
            {
                Id = model.DashboardItemFieldId.GetValueOrDefault(),
                Title = model.Title,
                DataSetFieldIds = model.Id.HasValue ? [ model.Id.Value ] : null,
            };
        }

        /// <summary>
        /// Map from dashboard filter properties to FilterGroupModels
        /// </summary>
        public static List<FilterGroupServiceModel>? MapToFilterGroupServiceModels (
            this List<List<DataConfigItem>>? filters )
        {
            // A null input gives null, while an empty outer list gives an empty group list.
            if ( filters == null )
                return null;

            var groups = new List<FilterGroupServiceModel>();
            foreach ( var filtersGroup in filters )
            {
                // Each inner list becomes one group. FilterType must be set, because Value on a
                // null nullable throws InvalidOperationException. Join defaults to AND and
                // IsDeleted defaults to false.
                groups.Add( new FilterGroupServiceModel( filtersGroup.Select( s =>
                     new FilterServiceModel(
                        new DimensionFilterRepositoryModel
                        {
                            Values = s.Properties.Values,
                            FilterType = s.Properties.FilterType!.Value,
                            DataSetFieldId = s.Properties.Id!,
                            IsDeleted = s.Properties.IsDeleted.GetValueOrDefault(),
                        }, s.Properties.Join.GetValueOrDefault( JoinType.AND ) ) ).ToList() ) );
            }

            return groups;
        }

        /// <summary>
        /// This overload matches the one above but reads Id through Value, so a null Id throws, and
        /// it leaves IsDeleted unset.
        /// </summary>
        public static List<FilterGroupServiceModel>? MapToFilterGroupServiceModels (
            this List<List<DataFilterProperties>>? filters )
        {
            if ( filters == null )
                return null;

            var groups = new List<FilterGroupServiceModel>();
            foreach ( var filtersGroup in filters )
            {
                groups.Add( new FilterGroupServiceModel( filtersGroup.Select( s =>
                     new FilterServiceModel(
                        new DimensionFilterRepositoryModel
                        {
                            Values = s.Properties.Values,
                            FilterType = s.Properties.FilterType!.Value,
                            DataSetFieldId = s.Properties.Id!.Value
                        }, s.Properties.Join.GetValueOrDefault( JoinType.AND ) ) ).ToList() ) );
            }

            return groups;
        }

        /// <summary>
        /// Map flat data config to IFieldRepositoryModels
        /// </summary>
        public static List<IFieldRepositoryModel> MapFlatDataConfigToFields (
            Dictionary<string, TypedDataConfig> dataConfigs,
            int dashboardItemId,
            Dictionary<string, TypeProperties>? flatDataConfigs,
            IReadOnlyList<DrillStateProperties>? appliedDrills = null,
            TypedExtraHints? typedExtraHints = null,
            IReadOnlyDictionary<string, MeasureType>? measureTypesByFlatDataKey = null
        )
        {
            // When flatDataConfigs is null, this list is returned empty.
            var fieldRepositoryModels = new List<IFieldRepositoryModel>();
            // Handle the null case
            if ( flatDataConfigs == null )
                return fieldRepositoryModels;

            // Group dimensions and measures
            var dimensionsFirstMeasureLater = flatDataConfigs.GroupBy( x => new { dashboardItemId, IsDimension = x.Value.Properties is DimensionDataConfigItemProperties } )
                .Select( s => s.ToArray() ).ToArray();

            // Iterate over groups
            foreach ( var orderedGroup in dimensionsFirstMeasureLater )
            {
                // The grouping key holds the same dashboardItemId for every entry, so it splits
                // only on IsDimension. Group order follows the first occurrence in dictionary
                // enumeration. The index restarts per group: with keys d1, m1, d2, d1 gets order
                // 0, d2 gets order 1 and m1 gets order 0.
                int index = 0;

                foreach ( var config in orderedGroup )
                {
                    // Entries that are neither a dimension field nor a measure formula are skipped
                    // and get no model.
                    if ( config.Value.Type == TypePropertiesValue.field &&
                        config.Value.Properties is DimensionDataConfigItemProperties dimensionDataConfigProperties )
                    {
                        // Check  IsDrillField
                        var isDrillField = IsDrillField( dimensionDataConfigProperties, appliedDrills, flatDataConfigs );
                        var dimensionRepositoryModel = isDrillField
                            ? dimensionDataConfigProperties.MapToDrilledDimensionRepositoryModel()
                            : dimensionDataConfigProperties.MapToDimensionRepositoryModel();
                        // Drill fields take DimensionType.Drill without a lookup. Other dimensions
                        // are looked up in dataConfigs, which throws ArgumentException when no
                        // match exists.
                        dimensionRepositoryModel.DimensionType = isDrillField ? DimensionType.Drill : GetDimensionType( dimensionDataConfigProperties, dataConfigs );
                        dimensionRepositoryModel.IsSystem = false;
                        AddFieldRepositoryModel( dimensionRepositoryModel, config.Key, index++ );
                    }
                    else if ( config.Value.Type == TypePropertiesValue.formula &&
                        config.Value.Properties is MeasureFormulaDataConfigItemProperties measureFormulaDataConfigProperties )
                    {
                        var measureRepositoryModel = measureFormulaDataConfigProperties.MapToIFieldRepositoryModel();
                        measureRepositoryModel.MeasureType = GetMeasureFormulaType( measureFormulaDataConfigProperties, dataConfigs, config.Key, typedExtraHints, measureTypesByFlatDataKey );
                        measureRepositoryModel.IsSystem = measureRepositoryModel.MeasureType == MeasureType.System;
                        // System measures get a null order and do not consume an index. If m1 is
                        // system and m2 is not, m2 gets order 0.
                        AddFieldRepositoryModel( measureRepositoryModel, config.Key, measureRepositoryModel.IsSystem ? null : index++ );
                    }
                }
            }
            // Add field to list and apply data key and dashboardItemId to it
            void AddFieldRepositoryModel ( IFieldRepositoryModel field, string key, int? order )
            {
                // This local function captures dashboardItemId and the result list, so every added
                // field shares the item id of this call.
                field.FlatDataKey = key;
                field.DashboardItemId = dashboardItemId;
                field.Order = order;
                fieldRepositoryModels.Add( field );
            }

            return fieldRepositoryModels;
        }

        private static bool IsDrillField (
            DimensionDataConfigItemProperties config,
            IReadOnlyList<DrillStateProperties>? appliedDrills = null,
            Dictionary<string, TypeProperties>? flatDataConfigs = null )
        {
            // A drill flag set on the config itself decides at once.
            if ( config.IsDrillField )
                return true;

            var flatDataConfigComparer = new DimensionDataConfigItemPropertiesComparer();
            // If another entry compared equal by the comparer is already flagged as a drill field,
            // this one counts as an ordinary dimension. The drilled copy then stays the only drill
            // field.
            if ( flatDataConfigs != null &&
                flatDataConfigs.Values.Select( x => x.Properties ).OfType<DimensionDataConfigItemProperties>()
                    .Any( dimension => dimension != config && dimension.IsDrillField &&
                        flatDataConfigComparer.Equals( dimension, config ) ) )
            {
                return false;
            }

            // Otherwise the config is a drill field only if it matches one of the applied drill
            // states under the same comparer.
            if ( appliedDrills is { Count: > 0 } )
            {
                foreach ( var drillProperties in appliedDrills )
                {
                    if ( flatDataConfigComparer.Equals( drillProperties.Properties, config ) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static DimensionType GetDimensionType ( DimensionDataConfigItemProperties config,
            Dictionary<string, TypedDataConfig> dataConfig )
        {
            // Only dimensions-typed entries are scanned, and the key of the first matching entry
            // is turned into the dimension type.
            var comparer = new DimensionDataConfigItemPropertiesComparer();
            foreach ( var pair in dataConfig )
            {
                if ( pair.Value.Type == GraphDataConfigSchemaType.dimensions )
                {
                    foreach ( var item in pair.Value.Data )
                    {
                        // The explicit cast throws InvalidCastException if a dimensions entry
                        // holds non-dimension properties.
                        if ( comparer.Equals( (DimensionDataConfigItemProperties) item.Properties, config ) )
                        {
                            return GetDimensionByString( pair.Key );
                        }
                    }
                }
            }
            // This is reached when no dimensions entry holds an item equal to config.
            throw new ArgumentException( "Dimension Type not found in data config" );
        }

        private static MeasureType GetMeasureFormulaType (
            MeasureFormulaDataConfigItemProperties config,
            Dictionary<string, TypedDataConfig> dataConfig,
            string currentFlatDataKey,
            TypedExtraHints? typedExtraHints,
            IReadOnlyDictionary<string, MeasureType>? measureTypesByFlatDataKey
        )
        {
            // When an override map is supplied, it alone decides. A key missing from the map gives
            // System, and hints and the data config are not consulted.
            if ( measureTypesByFlatDataKey != null )
            {
                return measureTypesByFlatDataKey.TryGetValue( currentFlatDataKey, out var measureType )
                    ? measureType
                    : MeasureType.System;
            }

            // A key listed in the extra hints makes the measure a system measure.
            if ( typedExtraHints?.CurrentKeys is { Count: >= 1 } && IsExtraHints( typedExtraHints, currentFlatDataKey ) )
                return MeasureType.System;

            var comparer = new MeasureFormulaDataConfigItemPropertiesComparer();
            foreach ( var pair in dataConfig )
            {
                if ( pair.Value.Type == GraphDataConfigSchemaType.measures )
                {
                    // Non-formula items are filtered out here rather than cast, so mixed measure
                    // entries do not throw.
                    foreach ( var item in pair.Value.Data.Select( s => s.Properties ).OfType<MeasureFormulaDataConfigItemProperties>() )
                    {
                        if ( comparer.Equals( item, config ) )
                        {
                            return GetMeasureTypeByString( pair.Key );
                        }
                    }
                }
            }
            // An unmatched formula falls back to System, which marks it IsSystem with a null
            // order.
            return MeasureType.System;
        }

        private static bool IsExtraHints ( TypedExtraHints typedExtraHints, string flatDataKey )
        {
            // Hint keys have their prefix stripped before an ordinal, case-sensitive comparison
            // with the flat data key.
            return typedExtraHints.CurrentKeys.Select( ConditionalService.GetFlatDataKeyWithoutPrefix )
                .Any( a => a.Equals( flatDataKey, StringComparison.Ordinal ) );
        }
    }
}
