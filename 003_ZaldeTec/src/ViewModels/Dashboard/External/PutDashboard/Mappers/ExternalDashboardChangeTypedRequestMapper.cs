/*
 * Converts the external dashboard-change request models into the internal serialization types used
 * for dashboard items. Each extension method maps one request shape and turns a null request into
 * null. Polymorphic parts are dispatched on their runtime type, and an unhandled subtype throws
 * NotSupportedException naming that type. Nested parts reuse the other mappers: type properties
 * and drill state go through the field-property mapper, extra hints go through type properties,
 * exploration goes through the config and data mappers, and sort goes through the private
 * sort-property mapper. The class holds no state, so its methods can be called in any order.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Mappers
{
    /// <summary>
    /// Static holder for the extension methods. The public-facing ones are internal and the nested
    /// helpers are private, so callers start from a whole request part, such as a sort, filter or
    /// exploration.
    /// </summary>
    internal static class ExternalDashboardChangeTypedRequestMapper
    {
        /// <summary>
        /// Picks the internal properties class from the request's runtime type. A dimension request
        /// becomes DimensionDataConfigItemProperties carrying IsDrillField, and a measure-formula
        /// request becomes MeasureFormulaDataConfigItemProperties carrying Formula and IsSqlMode.
        /// Both copy DashboardItemFieldId, Id and Title. Any other subtype reaches the discard arm
        /// and throws, so a new request subtype needs its own arm here.
        /// </summary>
        internal static AbstractFieldDataConfigItemProperties? ToInternalFieldProperties(
            this ExternalDashboardChangeFieldPropertiesRequest? source
        ) =>
            source switch
            {
                null => null,
                ExternalDashboardChangeDimensionPropertiesRequest dimensionProperties
                    => new DimensionDataConfigItemProperties
                    {
                        DashboardItemFieldId = dimensionProperties.DashboardItemFieldId,
                        Id = dimensionProperties.Id,
                        Title = dimensionProperties.Title,
                        IsDrillField = dimensionProperties.IsDrillField
                    },
                ExternalDashboardChangeMeasureFormulaPropertiesRequest measureFormulaProperties
                    => new MeasureFormulaDataConfigItemProperties
                    {
                        DashboardItemFieldId = measureFormulaProperties.DashboardItemFieldId,
                        Id = measureFormulaProperties.Id,
                        Title = measureFormulaProperties.Title,
                        Formula = measureFormulaProperties.Formula,
                        IsSqlMode = measureFormulaProperties.IsSqlMode
                    },
                _ => throw new NotSupportedException(
                    "Тип свойств элемента данных "
                    + source.GetType().FullName
                    + " не поддерживается внутренней моделью."
                )
            };

        /// <summary>
        /// Builds TypeProperties through its constructor. The first argument is the request's Type
        /// converted with ToEnum to TypePropertiesValue. The second is the field properties mapped
        /// above, so a null Properties gives null there, while an unsupported properties subtype
        /// throws before the object is created.
        /// </summary>
        internal static TypeProperties? ToInternalTypeProperties(
            this ExternalDashboardChangeTypePropertiesRequest? source
        ) =>
            source is null
                ? null
                : new TypeProperties(
                    source.Type.ToEnum<TypePropertiesValue>(),
                    source.Properties.ToInternalFieldProperties()
                );

        /// <summary>
        /// The optional filter fields FilterCategory, FilterType and Join use the null-conditional
        /// operator. When one of them is absent it stays null in DataFilters instead of being
        /// converted. Values, Id and Title are copied unchanged. A request whose Properties is null
        /// still yields a DataFilterProperties, with null filters but a set Type.
        /// </summary>
        internal static DataFilterProperties? ToInternalDataFilter(
            this ExternalDashboardChangeDataFilterRequest? source
        ) =>
            source is null
                ? null
                : new DataFilterProperties(
                    source.Properties is null
                        ? null
                        : new DataFilters
                        {
                            FilterCategory = source.Properties.FilterCategory?.ToEnum<FilterCategory>(),
                            FilterType = source.Properties.FilterType?.ToEnum<FilterType>(),
                            Values = source.Properties.Values,
                            Join = source.Properties.Join?.ToEnum<JoinType>(),
                            Id = source.Properties.Id,
                            Title = source.Properties.Title
                        }
                )
                {
                    // The filter's Type goes in the object initializer rather than the
                    // constructor. It is assigned after the constructor has received the filters.
                    Type = source.Type.ToEnum<TypeDataConfigItemValue>()
                };

        /// <summary>
        /// Sort keeps the same split: Type goes to the constructor as a TypeDataConfigItemValue,
        /// and Properties is set in the initializer from the private sort-property mapper.
        /// </summary>
        internal static SortProperties? ToInternalSort(this ExternalDashboardChangeSortRequest? source) =>
            source is null
                ? null
                : new SortProperties(source.Type.ToEnum<TypeDataConfigItemValue>())
                {
                    Properties = source.Properties.ToInternalSortProperties()
                };

        /// <summary>
        /// Dispatches on five request sort kinds. Pivot sorts add ApplyFor, Key and
        /// SortingColumnStack, and the heat-map sort adds ApplyForAxis. Plain sorts carry only the
        /// field data plus SortType and Type. A switch expression takes the first arm that matches.
        /// If a pivot or heat-map request type derives from one of the plain sort request types,
        /// its arm has to stay above the plain one, or it would be mapped without its extra fields.
        /// </summary>
        private static ISortProperties? ToInternalSortProperties(
            this IExternalDashboardChangeSortPropertiesRequest? source
        ) =>
            source switch
            {
                null => null,
                ExternalDashboardChangePivotSortMeasureFormulaPropertiesRequest pivotSortMeasureFormulaProperties
                    => new PivotSortMeasureFormulaProperties
                    {
                        DashboardItemFieldId = pivotSortMeasureFormulaProperties.DashboardItemFieldId,
                        Id = pivotSortMeasureFormulaProperties.Id,
                        Title = pivotSortMeasureFormulaProperties.Title,
                        Formula = pivotSortMeasureFormulaProperties.Formula,
                        IsSqlMode = pivotSortMeasureFormulaProperties.IsSqlMode,
                        SortType = pivotSortMeasureFormulaProperties.SortType.ToEnum<ConfigSortType>(),
                        Type = pivotSortMeasureFormulaProperties.Type.ToEnum<TypePropertiesValue>(),
                        ApplyFor = pivotSortMeasureFormulaProperties.ApplyFor.ToEnum<RowOrColumnType>(),
                        Key = pivotSortMeasureFormulaProperties.Key,
                        SortingColumnStack = pivotSortMeasureFormulaProperties.SortingColumnStack
                    },
                ExternalDashboardChangePivotSortDimensionPropertiesRequest pivotSortDimensionProperties
                    => new PivotSortDimensionProperties
                    {
                        DashboardItemFieldId = pivotSortDimensionProperties.DashboardItemFieldId,
                        Id = pivotSortDimensionProperties.Id,
                        Title = pivotSortDimensionProperties.Title,
                        IsDrillField = pivotSortDimensionProperties.IsDrillField,
                        SortType = pivotSortDimensionProperties.SortType.ToEnum<ConfigSortType>(),
                        Type = pivotSortDimensionProperties.Type.ToEnum<TypePropertiesValue>(),
                        ApplyFor = pivotSortDimensionProperties.ApplyFor.ToEnum<RowOrColumnType>(),
                        Key = pivotSortDimensionProperties.Key,
                        SortingColumnStack = pivotSortDimensionProperties.SortingColumnStack
                    },
                ExternalDashboardChangeHeatMapSortDimensionPropertiesRequest heatMapSortDimensionProperties
                    => new HeatMapSortDimensionProperties
                    {
                        DashboardItemFieldId = heatMapSortDimensionProperties.DashboardItemFieldId,
                        Id = heatMapSortDimensionProperties.Id,
                        Title = heatMapSortDimensionProperties.Title,
                        IsDrillField = heatMapSortDimensionProperties.IsDrillField,
                        SortType = heatMapSortDimensionProperties.SortType.ToEnum<ConfigSortType>(),
                        Type = heatMapSortDimensionProperties.Type.ToEnum<TypePropertiesValue>(),
                        ApplyForAxis = heatMapSortDimensionProperties.ApplyForAxis.ToEnum<SortAxis>()
                    },
                ExternalDashboardChangeSortMeasureFormulaPropertiesRequest sortMeasureFormulaProperties
                    => new SortMeasureFormulaProperties
                    {
                        DashboardItemFieldId = sortMeasureFormulaProperties.DashboardItemFieldId,
                        Id = sortMeasureFormulaProperties.Id,
                        Title = sortMeasureFormulaProperties.Title,
                        Formula = sortMeasureFormulaProperties.Formula,
                        IsSqlMode = sortMeasureFormulaProperties.IsSqlMode,
                        SortType = sortMeasureFormulaProperties.SortType.ToEnum<ConfigSortType>(),
                        Type = sortMeasureFormulaProperties.Type.ToEnum<TypePropertiesValue>()
                    },
                ExternalDashboardChangeSortDimensionPropertiesRequest sortDimensionProperties
                    => new SortDimensionProperties
                    {
                        DashboardItemFieldId = sortDimensionProperties.DashboardItemFieldId,
                        Id = sortDimensionProperties.Id,
                        Title = sortDimensionProperties.Title,
                        IsDrillField = sortDimensionProperties.IsDrillField,
                        SortType = sortDimensionProperties.SortType.ToEnum<ConfigSortType>(),
                        Type = sortDimensionProperties.Type.ToEnum<TypePropertiesValue>()
                    },
                _ => throw new NotSupportedException(
                    "Тип сортировки "
                    + source.GetType().FullName
                    + " не поддерживается внутренней моделью."
                )
            };

        /// <summary>
        /// Top-N always maps its properties to a DataTopNMeasureFormula, so only a measure-formula
        /// shape is supported here. Type and SortType are converted with ToEnum without a null
        /// check, unlike the optional filter fields. MergeOther, OtherAlias and Count are copied
        /// unchanged. A null Properties still yields a DataTopProperties with its Type set.
        /// </summary>
        internal static DataTopProperties? ToInternalDataTop(this ExternalDashboardChangeDataTopRequest? source) =>
            source is null
                ? null
                : new DataTopProperties(source.Type.ToEnum<TypeDataConfigItemValue>())
                {
                    Properties = source.Properties is null
                        ? null
                        : new DataTopNMeasureFormula
                        {
                            DashboardItemFieldId = source.Properties.DashboardItemFieldId,
                            Id = source.Properties.Id,
                            Formula = source.Properties.Formula,
                            IsSqlMode = source.Properties.IsSqlMode,
                            Title = source.Properties.Title,
                            Type = source.Properties.Type.ToEnum<TypePropertiesValue>(),
                            SortType = source.Properties.SortType.ToEnum<ConfigSortType>(),
                            MergeOther = source.Properties.MergeOther,
                            OtherAlias = source.Properties.OtherAlias,
                            Count = source.Properties.Count
                        }
                };

        /// <summary>
        /// The drill state reuses the general field-property mapper and casts its result to
        /// DimensionDataConfigItemProperties. A null result passes the cast as null. A non-null
        /// result of another class, such as the measure-formula properties, makes the explicit cast
        /// throw InvalidCastException, so only dimension properties can describe an applied drill.
        /// </summary>
        internal static DrillStateProperties? ToInternalDrillState(
            this ExternalDashboardChangeAppliedDrillRequest? source
        ) =>
            source is null
                ? null
                : new DrillStateProperties
                {
                    Type = source.Type.ToEnum<TypePropertiesValue>(),
                    Properties = (DimensionDataConfigItemProperties?)source.Properties.ToInternalFieldProperties()
                };

        /// <summary>
        /// CurrentKeys is copied unchanged. Each ExtraHintsValue entry keeps its key and has its
        /// value mapped through the type-property mapper, so a null value stays a null entry. A
        /// null dictionary gives a null ExtraHintsValue rather than an empty one.
        /// </summary>
        internal static TypedExtraHints? ToInternalExtraHints(
            this ExternalDashboardChangeExtraHintsRequest? source
        ) =>
            source is null
                ? null
                : new TypedExtraHints
                {
                    CurrentKeys = source.CurrentKeys,
                    ExtraHintsValue = source.ExtraHintsValue?.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value.ToInternalTypeProperties()
                    )
                };

        /// <summary>
        /// Only Schemes is mapped, entry by entry, through the exploration-config mapper.
        /// PlainExplorationSorting and GraphConfigs are assigned unchanged. A null Schemes leaves
        /// the internal Schemes null.
        /// </summary>
        internal static TypedExploration? ToInternalTypedExploration(
            this ExternalDashboardChangeTypedExplorationRequest? source
        ) =>
            source is null
                ? null
                : new TypedExploration
                {
                    Schemes = source.Schemes?.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value.ToInternalExplorationConfig()
                    ),
                    PlainExplorationSorting = source.PlainExplorationSorting,
                    GraphConfigs = source.GraphConfigs
                };

        /// <summary>
        /// Converts the scheme Type to GraphDataConfigSchemaType. Each Data item then goes through
        /// the data mapper, which keeps the list length and order. A null item becomes a null entry
        /// at the same position.
        /// </summary>
        private static ExplorationConfigItem? ToInternalExplorationConfig(
            this ExternalDashboardChangeExplorationConfigRequest? source
        ) =>
            source is null
                ? null
                : new ExplorationConfigItem
                {
                    Type = source.Type.ToEnum<GraphDataConfigSchemaType>(),
                    Data = source.Data?.Select(ToInternalExplorationData).ToList()
                };

        /// <summary>
        /// DataConfigItemKey and IsEnabled are copied as they are. Settings is rebuilt only when
        /// present, and only its Width is carried into ExplorationSettings.
        /// </summary>
        private static ExplorationConfigItemData? ToInternalExplorationData(
            this ExternalDashboardChangeExplorationDataRequest? source
        ) =>
            source is null
                ? null
                : new ExplorationConfigItemData
                {
                    DataConfigItemKey = source.DataConfigItemKey,
                    IsEnabled = source.IsEnabled,
                    Settings = source.Settings is null
                        ? null
                        : new ExplorationSettings { Width = source.Settings.Width }
                };

        /// <summary>
        /// Each action becomes a SettingAction with Id and Type copied unchanged, with no enum
        /// conversion. The lambda reads item.Id directly, so every element of Action must be
        /// non-null, or the mapping throws NullReferenceException. A null Action list itself gives
        /// a null list.
        /// </summary>
        internal static SettingActions? ToInternalSettingActions(
            this ExternalDashboardChangeSettingActionsRequest? source
        ) =>
            source is null
                ? null
                : new SettingActions
                {
                    Action = source.Action?.Select(item => new SettingAction
                    {
                        Id = item.Id,
                        Type = item.Type
                    }).ToList()
                };

        /// <summary>
        /// The return type is written from the global root namespace. That fixes which
        /// VariableControl is meant, even though the file also imports ZaldeTec.Core namespaces
        /// with similar segment names.
        /// </summary>
        internal static global::ZaldeTec.SerializationTypes.DashboardItem.VariableControl? ToInternalVariableControl(
            this ExternalDashboardChangeVariableControlRequest? source
        ) =>
            source is null
                ? null
                : new global::ZaldeTec.SerializationTypes.DashboardItem.VariableControl
                {
                    // A request without an id leaves the stored control's id at 0.
                    Id = source.Id ?? default,
                    Name = source.Name
                };

        /// <summary>
        /// Like VariableControl, the override type is named through global:: so it resolves to
        /// ZaldeTec.SerializationTypes.DashboardItem and not to a same-named type in an imported
        /// namespace.
        /// </summary>
        internal static global::ZaldeTec.SerializationTypes.DashboardItem.VariableOverride? ToInternalVariableOverride(
            this ExternalDashboardChangeVariableOverrideRequest? source
        ) =>
            source is null
                ? null
                : new global::ZaldeTec.SerializationTypes.DashboardItem.VariableOverride
                {
                    // ExpressionId, Value and Title are copied as they stand. Unlike the variable
                    // control's Id, no default is substituted when the request omits them.
                    ExpressionId = source.ExpressionId,
                    Value = source.Value,
                    Title = source.Title
                };
    }
}
