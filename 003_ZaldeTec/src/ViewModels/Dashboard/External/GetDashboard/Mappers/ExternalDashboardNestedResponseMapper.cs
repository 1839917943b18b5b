/*
 * Converts stored dashboard item configuration models into the External*Response objects used in
 * the external dashboard response. The models covered are pivot table settings, geo map layers,
 * custom type properties, conditional formatting, reference lines and conditional display.
 * Internal extension methods are the entry points. Private helpers handle geo parameters and the
 * inner levels of conditional formatting, and are reached only through those entry points. Every
 * method follows the same rule: a null source returns null, and each nested object is built only
 * when its source part is non-null. The class keeps no state, so the methods can be called in any
 * order.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Mappers;

internal static class ExternalDashboardNestedResponseMapper
{
    /// <summary>
    /// Builds the drill state and the measures position separately, so either can be null while the
    /// other is filled. A drill state with no CurrentMaxDrillLevel still keeps its VisibleColumns
    /// and VisibleRowKeys, with a null CurrentMaxDrillLevel.
    /// </summary>
    internal static ExternalDashboardItemPivotTableConfigsResponse? ToExternalPivotTableConfigs(this PivotTableConfigs? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemPivotTableConfigsResponse
        {
            DrillState = source.DrillState == null
                ? null
                : new ExternalDashboardItemDrillStateResponse
                {
                    CurrentMaxDrillLevel = source.DrillState.CurrentMaxDrillLevel == null
                        ? null
                        : new ExternalDashboardItemDrillLevelResponse
                        {
                            Columns = source.DrillState.CurrentMaxDrillLevel.Columns,
                            Rows = source.DrillState.CurrentMaxDrillLevel.Rows
                        },
                    VisibleColumns = source.DrillState.VisibleColumns,
                    VisibleRowKeys = source.DrillState.VisibleRowKeys
                },
            MeasuresPosition = source.MeasuresPosition == null
                ? null
                : new ExternalDashboardItemMeasuresPositionResponse
                {
                    MeasuresInRows = source.MeasuresPosition.MeasuresInRows,
                    Index = source.MeasuresPosition.Index
                }
        };
    }

    /// <summary>
    /// The null check runs even though the parameter is not marked nullable, so a null layer passed
    /// in still gives null instead of failing on source.Key. StructureType is changed to the
    /// external enum with ToEnum, and Params goes through the private geo parameters mapper.
    /// </summary>
    internal static ExternalDashboardItemGeoLayerResponse? ToExternalGeoLayer(this GeoMapVisualizationStructureItem source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemGeoLayerResponse
        {
            Key = source.Key,
            StructureType = source.StructureType.ToEnum<Core.Enums.External.ExternalGeoMapVisualizationStructureItemType>(),
            Name = source.Name,
            SortOrder = source.SortOrder,
            CoordinateSystem = source.CoordinateSystem,
            Opacity = source.Opacity,
            Params = source.Params.ToExternalGeoParameters()
        };
    }

    /// <summary>
    /// Size, Point, Line, Fields and Legend are each mapped on their own. A layer with only Point
    /// and Legend set therefore gets null Size, Line and Fields, while Point and Legend are filled
    /// in.
    /// </summary>
    private static ExternalDashboardItemGeoParametersResponse? ToExternalGeoParameters(this Parameters? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemGeoParametersResponse
        {
            Size = source.Size == null
                ? null
                : new ExternalDashboardItemGeoSizeResponse
                {
                    IsEnabledRange = source.Size.IsEnabledRange,
                    ExactValue = source.Size.ExactValue,
                    Min = source.Size.Min,
                    Max = source.Size.Max
                },
            Point = source.Point == null
                ? null
                : new ExternalDashboardItemGeoPointResponse
                {
                    Type = source.Point.Type.ToEnum<Core.Enums.External.ExternalPointFormType>(),
                    Color = source.Point.Color
                },
            Line = source.Line == null
                ? null
                : new ExternalDashboardItemGeoLineResponse
                {
                    Thickness = source.Line.Thickness,
                    StartSymbol = source.Line.StartSymbol?.ToEnum<Core.Enums.External.ExternalEdgeShape>(),
                    EndSymbol = source.Line.EndSymbol?.ToEnum<Core.Enums.External.ExternalEdgeShape>(),
                    Color = source.Line.Color
                },
            Fields = source.Fields == null
                ? null
                : new ExternalDashboardItemGeoShelvesResponse
                {
                    Coordinates = source.Fields.Coordinates,
                    Labels = source.Fields.Labels,
                    Size = source.Fields.Size
                },
            Legend = source.Legend == null
                ? null
                : new ExternalDashboardItemGeoLegendResponse
                {
                    Enabled = source.Legend.Enabled,
                    RowSplit = source.Legend.RowSplit,
                    Font = source.Legend.Font,
                    FontSize = source.Legend.FontSize,
                    FontColor = source.Legend.FontColor
                },
            GeoServerId = source.GeoServerId,
            Type = source.Type?.ToEnum<Core.Enums.External.ExternalGenerationSourceType>(),
            Layers = source.Layers,
            Url = source.Url
        };
    }

    /// <summary>
    /// The type is always converted with ToEnum. The formula properties are built only when
    /// source.Properties is non-null; otherwise the response carries the type alone.
    /// </summary>
    internal static ExternalDashboardItemCustomTypePropertiesResponse? ToExternalCustomTypeProperties(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.CustomTypeProperties? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemCustomTypePropertiesResponse
        {
            Type = source.Type.ToEnum<Core.Enums.External.ExternalTypePropertiesValue>(),
            Properties = source.Properties == null
                ? null
                : new ExternalDashboardItemCustomValueFormulaPropertiesResponse
                {
                    Id = source.Properties.Id,
                    Formula = source.Properties.Formula,
                    IsSqlMode = source.Properties.IsSqlMode,
                    Title = source.Properties.Title,
                    ExpressionId = source.Properties.ExpressionId
                }
        };
    }

    /// <summary>
    /// This is the top of a four-level chain: view model, then target-field entries, then data
    /// entries, then rules. For example, two target entries that each hold three data entries give
    /// two target responses, each with three data responses. Reference lines reuse this method for
    /// their own conditional formatting.
    /// </summary>
    internal static ExternalDashboardItemConditionalFormatViewModelResponse? ToExternalConditionalFormatViewModel(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatViewModel? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemConditionalFormatViewModelResponse
        {
            GraphConfigPropertyKey = source.GraphConfigPropertyKey,
            TargetRelated = source.TargetRelated?.Select(ToExternalTargetFieldRelatedConditionalFormat).ToList()
        };
    }

    /// <summary>
    /// The second level of the chain. It copies the field key and column alias, then maps each data
    /// entry with the same null-preserving list rule.
    /// </summary>
    private static ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse? ToExternalTargetFieldRelatedConditionalFormat(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.TargetFieldRelatedConditionalFormatViewModel? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse
        {
            FieldKey = source.FieldKey,
            ColumnAlias = source.ColumnAlias,
            DataRelated = source.DataRelated?.Select(ToExternalDataRelatedConditionalFormat).ToList()
        };
    }

    /// <summary>
    /// The third level. Rules are mapped one by one, and Target is converted to the external enum
    /// only when it is present.
    /// </summary>
    private static ExternalDashboardItemDataRelatedConditionalFormatResponse? ToExternalDataRelatedConditionalFormat(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.DataRelatedConditionalFormatViewModel? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemDataRelatedConditionalFormatResponse
        {
            Data = source.Data,
            Rules = source.Rules?.Select(ToExternalConditionalFormatRule).ToList(),
            Target = source.Target?.ToEnum<Core.Enums.External.ExternalConditionalFormatTargets>()
        };
    }

    /// <summary>
    /// The last level of the chain. It has no nested objects and copies the rule keys, Then and
    /// SortOrder field by field.
    /// </summary>
    private static ExternalDashboardItemConditionalFormatRuleResponse? ToExternalConditionalFormatRule(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatRuleViewModel? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemConditionalFormatRuleResponse
        {
            Key = source.Key,
            Then = source.Then,
            SortOrder = source.SortOrder,
            FormulaFieldKey = source.FormulaFieldKey,
            MinFieldKey = source.MinFieldKey,
            MaxFieldKey = source.MaxFieldKey
        };
    }

    /// <summary>
    /// Line and Mark are built independently and each maps its own ConditionalFormatting list
    /// through ToExternalConditionalFormatViewModel. A line and its mark can therefore carry
    /// different rule sets. Line.Type, Axis and Mark.Position are assigned without enum conversion.
    /// </summary>
    internal static ExternalDashboardItemReferenceLineResponse? ToExternalReferenceLine(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemReferenceLineResponse
        {
            Key = source.Key,
            Axis = source.Axis,
            Line = source.Line == null
                ? null
                : new ExternalDashboardItemReferenceLineSettingsResponse
                {
                    Type = source.Line.Type,
                    Color = source.Line.Color,
                    Value = source.Line.Value,
                    ConditionalFormatting = source.Line.ConditionalFormatting?.Select(ToExternalConditionalFormatViewModel).ToList()
                },
            Mark = source.Mark == null
                ? null
                : new ExternalDashboardItemReferenceLineMarkSettingsResponse
                {
                    Enabled = source.Mark.Enabled,
                    Title = source.Mark.Title,
                    TitleEnabled = source.Mark.TitleEnabled,
                    ConditionalTitle = source.Mark.ConditionalTitle,
                    Position = source.Mark.Position,
                    Font = source.Mark.Font,
                    FontSize = source.Mark.FontSize,
                    FontColor = source.Mark.FontColor,
                    BackgroundColor = source.Mark.BackgroundColor,
                    BackgroundEnabled = source.Mark.BackgroundEnabled,
                    Format = source.Mark.Format,
                    Suffix = source.Mark.Suffix,
                    DecimalPlaces = source.Mark.DecimalPlaces,
                    ConditionalFormatting = source.Mark.ConditionalFormatting?.Select(ToExternalConditionalFormatViewModel).ToList()
                },
            SortOrder = source.SortOrder,
            IsConditionalDisplayEnabled = source.IsConditionalDisplayEnabled,
            ConditionalDisplayViewModel = ToExternalConditionalDisplay(source.ConditionalDisplayViewModel)
        };
    }

    /// <summary>
    /// Only Source is carried into the response. A non-null view model always yields a response
    /// object, even when its Source is null.
    /// </summary>
    internal static ExternalDashboardItemConditionalDisplayResponse? ToExternalConditionalDisplay(this ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalDisplayViewModel? source)
    {
        if (source == null)
        {
            return null;
        }

        return new ExternalDashboardItemConditionalDisplayResponse
        {
            Source = source.Source
        };
    }
}
