/*
 * Converts the nested parts of an external dashboard change request into the internal dashboard
 * item models, with one extension method per request type. Every method follows the same shape: a
 * null source yields null, and each nested object is built only when its request counterpart is
 * non-null, so absent branches stay null instead of becoming empty defaults. Values that the
 * internal models hold as enums pass through ToEnum, in null-conditional form where the source is
 * optional. The conditional-format mappers chain from view model to field, data and rule level,
 * and reference lines reuse that chain for their line and mark settings.
 */
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;
using GeoParameters = ZaldeTec.Database.Models.DashboardItem.Geo.Parameters;
using Size = ZaldeTec.Database.Models.DashboardItem.Geo.Size;
using Point = ZaldeTec.Database.Models.DashboardItem.Geo.Point;
using Line = ZaldeTec.Database.Models.DashboardItem.Geo.Line;
using PointFormType = ZaldeTec.Database.Models.DashboardItem.Geo.Enums.PointFormType;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Mappers;

/// <summary>
/// Holds no state; the internal methods are the entry points, and the private ones are steps called
/// from them.
/// </summary>
internal static class ExternalDashboardChangeNestedRequestMapper
{
    /// <summary>
    /// Rebuilds pivot table settings. The drill state, its maximum drill level and the measures
    /// position are each created only when present, so a request carrying only MeasuresPosition
    /// gives configs with DrillState left null. Visible columns and row keys are assigned as given.
    /// </summary>
    internal static PivotTableConfigs? ToInternalPivotTableConfigs(this ExternalDashboardChangePivotTableConfigsRequest? source) =>
        source is not null ? new()
        {
            DrillState = source.DrillState is not null ? new()
            {
                VisibleColumns = source.DrillState.VisibleColumns,
                VisibleRowKeys = source.DrillState.VisibleRowKeys,
                CurrentMaxDrillLevel = source.DrillState.CurrentMaxDrillLevel is not null ? new()
                {
                    Columns = source.DrillState.CurrentMaxDrillLevel.Columns,
                    Rows = source.DrillState.CurrentMaxDrillLevel.Rows
                } : null
            } : null,
            MeasuresPosition = source.MeasuresPosition is not null ? new()
            {
                MeasuresInRows = source.MeasuresPosition.MeasuresInRows,
                Index = source.MeasuresPosition.Index
            } : null,
        } : null;

    /// <summary>
    /// Maps one geo layer. Unlike the optional enum fields in the geo parameters, StructureType is
    /// passed to ToEnum without a null check. Params go through ToInternalGeoParameters, which
    /// returns null when parameters are missing.
    /// </summary>
    internal static GeoMapVisualizationStructureItem? ToInternalGeoLayer(this ExternalDashboardChangeGeoLayerRequest? source) =>
        source is not null ? new()
        {
            Key = source.Key,
            StructureType = source.StructureType.ToEnum<GeoMapVisualizationStructureItemType>(),
            Name = source.Name,
            SortOrder = source.SortOrder,
            CoordinateSystem = source.CoordinateSystem,
            Opacity = source.Opacity,
            Params = source.Params.ToInternalGeoParameters()
        } : null;

    /// <summary>
    /// Builds Size, Point, Line, Fields and Legend each only when the request has it. Point.Type is
    /// converted unconditionally once Point exists, while the line end symbols and the generation
    /// source Type use ?. so a missing value stays null and never reaches ToEnum. For example, a
    /// line with StartSymbol set and EndSymbol absent gives EndSymbol null.
    /// </summary>
    private static GeoParameters? ToInternalGeoParameters(this ExternalDashboardChangeGeoParametersRequest? source) =>
        source is not null ? new()
        {
            Size = source.Size is not null ? new()
            {
                IsEnabledRange = source.Size.IsEnabledRange,
                ExactValue = source.Size.ExactValue,
                Min = source.Size.Min,
                Max = source.Size.Max
            } : null,
            Point = source.Point is not null ? new()
            {
                Type = source.Point.Type.ToEnum<PointFormType>(),
                Color = source.Point.Color
            } : null,
            Line = source.Line is not null ? new()
            {
                Thickness = source.Line.Thickness,
                StartSymbol = source.Line.StartSymbol?.ToEnum<EdgeShape>(),
                EndSymbol = source.Line.EndSymbol?.ToEnum<EdgeShape>(),
                Color = source.Line.Color
            } : null,
            Fields = source.Fields is not null ? new()
            {
                Coordinates = source.Fields.Coordinates,
                Labels = source.Fields.Labels,
                Size = source.Fields.Size
            } : null,
            Legend = source.Legend is not null ? new()
            {
                Enabled = source.Legend.Enabled,
                RowSplit = source.Legend.RowSplit,
                Font = source.Legend.Font,
                FontSize = source.Legend.FontSize,
                FontColor = source.Legend.FontColor
            } : null,
            GeoServerId = source.GeoServerId,
            Type = source.Type?.ToEnum<GenerationSourceType>(),
            Layers = source.Layers,
            Url = source.Url
        } : null;

    /// <summary>
    /// Builds CustomTypeProperties through its constructor with named arguments rather than an
    /// initializer. Type always goes through ToEnum, and Properties stays null when the request has
    /// none.
    /// </summary>
    internal static CustomTypeProperties? ToInternalCustomTypeProperties(this ExternalDashboardChangeCustomTypePropertiesRequest? source) =>
        source is not null ? new(
            Type: source.Type.ToEnum<TypePropertiesValue>(),
            Properties: source.Properties is not null ? new()
            {
                Id = source.Properties.Id,
                Formula = source.Properties.Formula,
                IsSqlMode = source.Properties.IsSqlMode,
                Title = source.Properties.Title,
                ExpressionId = source.Properties.ExpressionId,
            } : null
        ) : null;

    /// <summary>
    /// Entry point of the conditional-format chain. A null TargetRelated list stays null rather
    /// than becoming empty. Within a non-null list, each null element maps to a null entry because
    /// the element mapper returns null for null input, so the result keeps the count and order of
    /// the request list.
    /// </summary>
    internal static ConditionalFormatViewModel? ToInternalConditionalFormatViewModel(
        this ExternalDashboardChangeConditionalFormatViewModelRequest? source) =>
        source is not null ?
            new ConditionalFormatViewModel() {
                GraphConfigPropertyKey = source.GraphConfigPropertyKey,
                TargetRelated = source.TargetRelated?.Select(ToInternalTargetFieldRelatedConditionalFormat).ToList()
            }
            : null;

    /// <summary>
    /// Field-level step: keeps FieldKey and ColumnAlias and maps the DataRelated entries through
    /// the data-level mapper, with the same null and count behaviour as the level above.
    /// </summary>
    private static TargetFieldRelatedConditionalFormatViewModel? ToInternalTargetFieldRelatedConditionalFormat(
        this ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest? source) =>
        source is not null ?
            new TargetFieldRelatedConditionalFormatViewModel()
            {
                FieldKey = source.FieldKey,
                ColumnAlias = source.ColumnAlias,
                DataRelated = source.DataRelated?.Select(ToInternalDataRelatedConditionalFormat).ToList()
            }
            : null;

    /// <summary>
    /// Data-level step: rules go through the rule mapper element by element, and Target is
    /// converted to ConditionalFormatTargets only when present.
    /// </summary>
    private static DataRelatedConditionalFormatViewModel? ToInternalDataRelatedConditionalFormat(
        this ExternalDashboardChangeDataRelatedConditionalFormatRequest? source) =>
        source is not null ?
            new DataRelatedConditionalFormatViewModel()
            {
                Data = source.Data,
                Rules = source.Rules?.Select(ToInternalConditionalFormatRule).ToList(),
                Target = source.Target?.ToEnum<ConditionalFormatTargets>()
            }
            : null;

    /// <summary>
    /// Leaf of the chain; every field is assigned as is, with no conversion.
    /// </summary>
    private static ConditionalFormatRuleViewModel? ToInternalConditionalFormatRule(
        this ExternalDashboardChangeConditionalFormatRuleRequest? source) =>
        source is not null ?
            new ConditionalFormatRuleViewModel()
            {
                Key = source.Key,
                Then = source.Then,
                SortOrder = source.SortOrder,
                FormulaFieldKey = source.FormulaFieldKey,
                MinFieldKey = source.MinFieldKey,
                MaxFieldKey = source.MaxFieldKey
            }
            : null;

    /// <summary>
    /// Maps a reference line. Conditional display is delegated to ToInternalConditionalDisplay, and
    /// the conditional formatting of both line and mark goes to
    /// ToInternalConditionalFormatViewModel, so the same null rules apply: a missing Line or Mark
    /// yields null, and a missing formatting list stays null inside an existing Line or Mark.
    /// </summary>
    internal static ReferenceLineViewModel? ToInternalReferenceLine(this ExternalDashboardChangeReferenceLineRequest? source) =>
        source is not null ? new ReferenceLineViewModel()
        {
            Key = source.Key,
            Axis = source.Axis,
            SortOrder = source.SortOrder,
            IsConditionalDisplayEnabled = source.IsConditionalDisplayEnabled,
            ConditionalDisplayViewModel = ToInternalConditionalDisplay(source.ConditionalDisplayViewModel),
            Line = source.Line is not null ? new LineSettingsViewModel()
            {
                Type = source.Line.Type,
                Color = source.Line.Color,
                Value = source.Line.Value,
                ConditionalFormatting = source.Line.ConditionalFormatting?.Select(ToInternalConditionalFormatViewModel).ToList()
            } : null,
            Mark = source.Mark is not null ? new MarkSettingsViewModel()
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
                ConditionalFormatting = source.Mark.ConditionalFormatting?.Select(ToInternalConditionalFormatViewModel).ToList()
            } : null
        } : null;

    /// <summary>
    /// Called as an ordinary static method from the reference line mapper; only Source is carried
    /// over.
    /// </summary>
    internal static ConditionalDisplayViewModel? ToInternalConditionalDisplay(this ExternalDashboardChangeConditionalDisplayRequest? source) =>
        source is not null ?
            new ConditionalDisplayViewModel()
            {
                Source = source.Source
            } : null;
}
