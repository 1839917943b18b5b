/*
 * Converts the typed dashboard item configuration models into the response objects of the external
 * dashboard API, one extension method per configuration part: type properties, data filter, sort,
 * top-N limit, drill state, extra hints, exploration, setting actions and variables. Every method
 * returns null for a null source, copies plain fields and converts stored type values to External*
 * enums through ToEnum. Nested polymorphic parts go to shared or private helpers that switch on
 * the concrete runtime type and throw NotSupportedException for an unknown subtype. The methods
 * keep no state, so callers can use them in any order.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Mappers;

/// <summary>
/// Because the methods extend nullable source types, a caller can chain them on optional properties
/// without checking for null first.
/// </summary>
internal static class ExternalDashboardTypedResponseMapper
{
    /// <summary>
    /// Picks the response subtype from the runtime type of the source and returns it as the common
    /// base response. ToExternalTypeProperties and ToExternalDrillState both call it, so a new
    /// properties subtype has to be added here before either of them can map it.
    /// </summary>
    internal static ExternalDashboardItemFieldPropertiesResponse? ToExternalFieldProperties(this AbstractFieldDataConfigItemProperties? source)
    {
        // The null arm comes before the discard arm, so source.GetType() in the exception message
        // only ever runs on a non-null object.
        return source switch
        {
            DimensionDataConfigItemProperties dimension => new ExternalDashboardItemDimensionPropertiesResponse
            {
                DashboardItemFieldId = dimension.DashboardItemFieldId,
                Id = dimension.Id,
                Title = dimension.Title,
                IsDrillField = dimension.IsDrillField
            },
            MeasureFormulaDataConfigItemProperties measure => new ExternalDashboardItemMeasureFormulaPropertiesResponse
            {
                DashboardItemFieldId = measure.DashboardItemFieldId,
                Id = measure.Id,
                Title = measure.Title,
                Formula = measure.Formula,
                IsSqlMode = measure.IsSqlMode
            },
            null => null,
            _ => throw new NotSupportedException(
                $"Тип свойств элемента данных {source.GetType().FullName} не поддерживается внешним ответом.")
        };
    }

    /// <summary>
    /// Type goes through ToEnum&lt;ExternalTypePropertiesValue&gt;. Properties goes through the
    /// polymorphic field mapper, so an unsupported properties subtype surfaces here as
    /// NotSupportedException.
    /// </summary>
    internal static ExternalDashboardItemTypePropertiesResponse? ToExternalTypeProperties(this TypeProperties? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemTypePropertiesResponse
        {
            Type = source.Type.ToEnum<ExternalTypePropertiesValue>(),
            Properties = source.Properties.ToExternalFieldProperties()
        };
    }

    /// <summary>
    /// Builds the filter response in two steps: first the Type converted to
    /// ExternalTypeDataConfigItemValue, then the nested properties.
    /// </summary>
    internal static ExternalDashboardItemDataFilterResponse? ToExternalDataFilter(this DataFilterProperties? source)
    {
        if (source is null)
        {
            return null;
        }

        var response = new ExternalDashboardItemDataFilterResponse
        {
            Type = source.Type.ToEnum<ExternalTypeDataConfigItemValue>()
        };

        // A null Properties stays null. Inside, FilterCategory, FilterType and Join use ?. before
        // ToEnum, so a missing value stays null instead of being converted. Values, Id and Title
        // are assigned directly.
        response.Properties = source.Properties is null
            ? null
            : new ExternalDashboardItemDataFilterPropertiesResponse
            {
                FilterCategory = source.Properties.FilterCategory?.ToEnum<ExternalFilterCategory>(),
                FilterType = source.Properties.FilterType?.ToEnum<ExternalFilterType>(),
                Values = source.Properties.Values,
                Join = source.Properties.Join?.ToEnum<ExternalJoinType>(),
                Id = source.Properties.Id,
                Title = source.Properties.Title
            };

        return response;
    }

    /// <summary>
    /// Converts the sort entry Type the same way as the data filter does. The concrete sort
    /// properties are left to ToExternalSortProperties.
    /// </summary>
    internal static ExternalDashboardItemSortResponse? ToExternalSort(this SortProperties? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemSortResponse
        {
            Type = source.Type.ToEnum<ExternalTypeDataConfigItemValue>(),
            Properties = source.Properties.ToExternalSortProperties()
        };
    }

    /// <summary>
    /// Arms are tested top to bottom: pivot measure, pivot dimension, heat map, then plain measure
    /// and plain dimension. The pivot arms add ApplyFor, Key and SortingColumnStack. The heat-map
    /// arm adds ApplyForAxis. Every arm converts SortType to ExternalConfigSortType and Type to
    /// ExternalTypePropertiesValue. Any other non-null ISortProperties throws
    /// NotSupportedException.
    /// </summary>
    private static IExternalDashboardItemSortPropertiesResponse? ToExternalSortProperties(this ISortProperties? source)
    {
        return source switch
        {
            PivotSortMeasureFormulaProperties pivotMeasure => new ExternalDashboardItemPivotSortMeasureFormulaPropertiesResponse
            {
                DashboardItemFieldId = pivotMeasure.DashboardItemFieldId,
                Id = pivotMeasure.Id,
                Title = pivotMeasure.Title,
                Formula = pivotMeasure.Formula,
                IsSqlMode = pivotMeasure.IsSqlMode,
                SortType = pivotMeasure.SortType.ToEnum<ExternalConfigSortType>(),
                Type = pivotMeasure.Type.ToEnum<ExternalTypePropertiesValue>(),
                ApplyFor = pivotMeasure.ApplyFor.ToEnum<ExternalRowOrColumnType>(),
                Key = pivotMeasure.Key,
                SortingColumnStack = pivotMeasure.SortingColumnStack
            },
            PivotSortDimensionProperties pivotDimension => new ExternalDashboardItemPivotSortDimensionPropertiesResponse
            {
                DashboardItemFieldId = pivotDimension.DashboardItemFieldId,
                Id = pivotDimension.Id,
                Title = pivotDimension.Title,
                IsDrillField = pivotDimension.IsDrillField,
                SortType = pivotDimension.SortType.ToEnum<ExternalConfigSortType>(),
                Type = pivotDimension.Type.ToEnum<ExternalTypePropertiesValue>(),
                ApplyFor = pivotDimension.ApplyFor.ToEnum<ExternalRowOrColumnType>(),
                Key = pivotDimension.Key,
                SortingColumnStack = pivotDimension.SortingColumnStack
            },
            HeatMapSortDimensionProperties heatMap => new ExternalDashboardItemHeatMapSortDimensionPropertiesResponse
            {
                DashboardItemFieldId = heatMap.DashboardItemFieldId,
                Id = heatMap.Id,
                Title = heatMap.Title,
                IsDrillField = heatMap.IsDrillField,
                SortType = heatMap.SortType.ToEnum<ExternalConfigSortType>(),
                Type = heatMap.Type.ToEnum<ExternalTypePropertiesValue>(),
                ApplyForAxis = heatMap.ApplyForAxis.ToEnum<ExternalSortAxis>()
            },
            SortMeasureFormulaProperties measure => new ExternalDashboardItemSortMeasureFormulaPropertiesResponse
            {
                DashboardItemFieldId = measure.DashboardItemFieldId,
                Id = measure.Id,
                Title = measure.Title,
                Formula = measure.Formula,
                IsSqlMode = measure.IsSqlMode,
                SortType = measure.SortType.ToEnum<ExternalConfigSortType>(),
                Type = measure.Type.ToEnum<ExternalTypePropertiesValue>()
            },
            SortDimensionProperties dimension => new ExternalDashboardItemSortDimensionPropertiesResponse
            {
                DashboardItemFieldId = dimension.DashboardItemFieldId,
                Id = dimension.Id,
                Title = dimension.Title,
                IsDrillField = dimension.IsDrillField,
                SortType = dimension.SortType.ToEnum<ExternalConfigSortType>(),
                Type = dimension.Type.ToEnum<ExternalTypePropertiesValue>()
            },
            null => null,
            _ => throw new NotSupportedException(
                $"Тип сортировки {source.GetType().FullName} не поддерживается внешним ответом.")
        };
    }

    /// <summary>
    /// Wraps a top-N limit. Type uses the same ExternalTypeDataConfigItemValue conversion as
    /// filters and sorts, and the body comes from ToExternalDataTopProperties.
    /// </summary>
    internal static ExternalDashboardItemDataTopResponse? ToExternalDataTop(this DataTopProperties? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemDataTopResponse
        {
            Type = source.Type.ToEnum<ExternalTypeDataConfigItemValue>(),
            Properties = source.Properties.ToExternalDataTopProperties()
        };
    }

    /// <summary>
    /// DataTopNMeasureFormula is the only supported IDataTopN. Count, MergeOther and OtherAlias are
    /// copied as they are, while Type and SortType are converted to external enums. Any other
    /// implementation throws NotSupportedException.
    /// </summary>
    private static ExternalDashboardItemDataTopPropertiesResponse? ToExternalDataTopProperties(this IDataTopN? source)
    {
        return source switch
        {
            DataTopNMeasureFormula measure => new ExternalDashboardItemDataTopPropertiesResponse
            {
                DashboardItemFieldId = measure.DashboardItemFieldId,
                Id = measure.Id,
                Formula = measure.Formula,
                IsSqlMode = measure.IsSqlMode,
                Title = measure.Title,
                Type = measure.Type.ToEnum<ExternalTypePropertiesValue>(),
                SortType = measure.SortType.ToEnum<ExternalConfigSortType>(),
                MergeOther = measure.MergeOther,
                OtherAlias = measure.OtherAlias,
                Count = measure.Count
            },
            null => null,
            _ => throw new NotSupportedException(
                $"Тип ограничения данных {source.GetType().FullName} не поддерживается внешним ответом.")
        };
    }

    /// <summary>
    /// Properties is expected to be dimension properties or null. The field mapper returns the base
    /// response type, and the explicit cast throws InvalidCastException if it returns a
    /// measure-formula response.
    /// </summary>
    internal static ExternalDashboardItemAppliedDrillResponse? ToExternalDrillState(this DrillStateProperties? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemAppliedDrillResponse
        {
            Type = source.Type.ToEnum<ExternalTypePropertiesValue>(),
            Properties = (ExternalDashboardItemDimensionPropertiesResponse?)source.Properties.ToExternalFieldProperties()
        };
    }

    /// <summary>
    /// Copies CurrentKeys and then maps the ExtraHintsValue dictionary entry by entry.
    /// </summary>
    internal static ExternalDashboardItemExtraHintsResponse? ToExternalExtraHints(this TypedExtraHints? source)
    {
        if (source is null)
        {
            return null;
        }

        var response = new ExternalDashboardItemExtraHintsResponse
        {
            CurrentKeys = source.CurrentKeys
        };

        // Keys are kept and each value goes through ToExternalTypeProperties. For example, {"x":
        // TypeProperties} becomes {"x": ExternalDashboardItemTypePropertiesResponse}, and a null
        // value becomes a null entry. If the source sequence repeated a key, ToDictionary would
        // throw ArgumentException. A null ExtraHintsValue gives null.
        response.ExtraHintsValue = source.ExtraHintsValue?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ToExternalTypeProperties());

        return response;
    }

    /// <summary>
    /// Only Schemes is transformed, value by value through ToExternalExplorationConfig with the
    /// keys kept. PlainExplorationSorting and GraphConfigs are assigned without conversion.
    /// </summary>
    internal static ExternalDashboardItemTypedExplorationResponse? ToExternalTypedExploration(this TypedExploration? source)
    {
        if (source is null)
        {
            return null;
        }

        var response = new ExternalDashboardItemTypedExplorationResponse
        {
            Schemes = source.Schemes?.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToExternalExplorationConfig()),
            PlainExplorationSorting = source.PlainExplorationSorting,
            GraphConfigs = source.GraphConfigs
        };

        return response;
    }

    /// <summary>
    /// Type is converted to ExternalGraphDataConfigSchemaType. Data is mapped through the method
    /// group in its original order, so a null item becomes a null element in the resulting list.
    /// </summary>
    private static ExternalDashboardItemExplorationConfigResponse? ToExternalExplorationConfig(this ExplorationConfigItem? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemExplorationConfigResponse
        {
            Type = source.Type.ToEnum<ExternalGraphDataConfigSchemaType>(),
            Data = source.Data?.Select(ToExternalExplorationData).ToList()
        };
    }

    /// <summary>
    /// From the nested settings only Width is carried over. A null Settings yields null rather than
    /// an empty settings object.
    /// </summary>
    private static ExternalDashboardItemExplorationDataResponse? ToExternalExplorationData(this ExplorationConfigItemData? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemExplorationDataResponse
        {
            DataConfigItemKey = source.DataConfigItemKey,
            IsEnabled = source.IsEnabled,
            Settings = source.Settings is null
                ? null
                : new ExternalDashboardItemExplorationSettingsResponse
                {
                    Width = source.Settings.Width
                }
        };
    }

    /// <summary>
    /// Each action item keeps its Id and Type. Unlike most fields in this mapper, Type is copied
    /// without an enum conversion. A null Action list gives a null response list.
    /// </summary>
    internal static ExternalDashboardItemSettingActionsResponse? ToExternalSettingActions(this SettingActions? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemSettingActionsResponse
        {
            Action = source.Action?.Select(item => new ExternalDashboardItemSettingActionResponse
            {
                Id = item.Id,
                Type = item.Type
            }).ToList()
        };
    }

    /// <summary>
    /// Copies only the Id and Name of a variable control.
    /// </summary>
    internal static ExternalDashboardItemVariableControlResponse? ToExternalVariableControl(this VariableControl? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemVariableControlResponse
        {
            Id = source.Id,
            Name = source.Name
        };
    }

    /// <summary>
    /// Copies ExpressionId, Value and Title of a variable override with no conversion.
    /// </summary>
    internal static ExternalDashboardItemVariableOverrideResponse? ToExternalVariableOverride(this VariableOverride? source)
    {
        if (source is null)
        {
            return null;
        }

        return new ExternalDashboardItemVariableOverrideResponse
        {
            ExpressionId = source.ExpressionId,
            Value = source.Value,
            Title = source.Title
        };
    }
}
