/*
 * Converts dashboard-item configuration in both directions between the external admin
 * create-request models and the internal models of the database and serialization layers. There is
 * one static extension method per type in each direction. Each top-level converter hands its
 * nested objects and lists to the matching lower-level method. A conditional format therefore
 * flows down to its formats, format settings, setting rules and relation source fields, and a
 * reference line flows down to its line, mark, conditional display and conditional-format view
 * models. A null input yields null throughout, enum-typed fields are translated with the ToEnum
 * extension imported here, and the methods share no state and need no call order.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Mappers;

/// <summary>
/// Holds paired mappers. Each To... method builds the internal type from the external one, and its
/// ToExternal... partner builds the external type back from the same set of fields, so a change to
/// one side of a pair usually needs the same change on the other.
/// </summary>
internal static class ExternalAdminDashboardItemCreateDataConfigAdditionalMapper
{
    /// <summary>
    /// Builds a database conditional format. Path and FormatName are copied, and each entry of
    /// Formats is passed through ToFormat.
    /// </summary>
    internal static Database.Models.DashboardItem.ConditionalFormat? ToConditionalFormat(this ExternalAdminDashboardItemCreateConditionalFormat? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.ConditionalFormat {
            Path = source.Path,
            FormatName = source.FormatName,
        };
        // A null Formats list becomes an empty list rather than null. A null element inside the
        // list stays a null element, because ToFormat returns null for it. Example: Formats null
        // gives [], and Formats [a, null] gives [mapped a, null].
        result.Formats = source.Formats?.Select(ToFormat).ToList() ?? [];

        return result;
    }

    /// <summary>
    /// Reverse of ToConditionalFormat with the same empty-list default, so a null Formats on either
    /// side comes back as an empty list after a round trip through this pair.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateConditionalFormat? ToExternalConditionalFormat(this Database.Models.DashboardItem.ConditionalFormat? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateConditionalFormat {
            Path = source.Path,
            FormatName = source.FormatName,
            Formats = source.Formats?.Select(ToExternalFormat).ToList() ?? [],
        };

        return result;
    }

    /// <summary>
    /// Maps one format. Key is copied and Settings is converted by ToFormatSetting, which leaves
    /// Settings null when the source has none.
    /// </summary>
    internal static Database.Models.DashboardItem.Format? ToFormat(this ExternalAdminDashboardItemCreateFormat? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Format {
            Key = source.Key,
            Settings = source.Settings.ToFormatSetting(),
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToFormat: Key is copied and Settings goes through ToExternalFormatSetting, so a
    /// null Settings stays null.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateFormat? ToExternalFormat(this Database.Models.DashboardItem.Format? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateFormat {
            Key = source.Key,
            Settings = source.Settings.ToExternalFormatSetting(),
        };

        return result;
    }

    /// <summary>
    /// Builds a database format setting. Each rule goes through ToSettingRule, RelationSourceField
    /// through ToRelationSourceField, and Type, Id, Func and Target are copied unchanged.
    /// </summary>
    internal static Database.Models.DashboardItem.FormatSetting? ToFormatSetting(this ExternalAdminDashboardItemCreateFormatSetting? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.FormatSetting();
        // Null Rules become an empty list, matching the Formats default in ToConditionalFormat;
        // null entries inside the list stay null.
        result.Rules = source.Rules?.Select(ToSettingRule).ToList() ?? [];
        result.Type = source.Type;
        result.Id = source.Id;
        result.RelationSourceField = source.RelationSourceField.ToRelationSourceField();
        result.Func = source.Func;
        result.Target = source.Target;

        return result;
    }

    /// <summary>
    /// Reverse of ToFormatSetting. RelationSourceField is set in the initializer and the rest
    /// afterwards, which has the same effect as setting them all in one place because no assignment
    /// reads another.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateFormatSetting? ToExternalFormatSetting(this Database.Models.DashboardItem.FormatSetting? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateFormatSetting
        {
            RelationSourceField = source.RelationSourceField.ToExternalRelationSourceField(),
        };
        // As on the inbound side, null Rules become an empty list, so an external setting built
        // here never carries null Rules.
        result.Rules = source.Rules?.Select(ToExternalSettingRule).ToList() ?? [];
        result.Type = source.Type;
        result.Id = source.Id;
        result.Func = source.Func;
        result.Target = source.Target;

        return result;
    }

    /// <summary>
    /// Copies every setting-rule field one to one: Id, Min, Max, Color, Icon, Less, More, the three
    /// extra colors and ReverseDirection. Nothing is checked or converted, so for example a rule
    /// with Min greater than Max passes through as given.
    /// </summary>
    internal static Database.Models.DashboardItem.SettingRule? ToSettingRule(this ExternalAdminDashboardItemCreateSettingRule? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.SettingRule {
            Id = source.Id,
            Min = source.Min,
            Max = source.Max,
            Color = source.Color,
            Icon = source.Icon,
            Less = source.Less,
            More = source.More,
            MinColor = source.MinColor,
            MaxColor = source.MaxColor,
            ZeroColor = source.ZeroColor,
            ReverseDirection = source.ReverseDirection,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToSettingRule, copying the same eleven fields unchanged.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateSettingRule? ToExternalSettingRule(this Database.Models.DashboardItem.SettingRule? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateSettingRule {
            Id = source.Id,
            Min = source.Min,
            Max = source.Max,
            Color = source.Color,
            Icon = source.Icon,
            Less = source.Less,
            More = source.More,
            MinColor = source.MinColor,
            MaxColor = source.MaxColor,
            ZeroColor = source.ZeroColor,
            ReverseDirection = source.ReverseDirection,
        };

        return result;
    }

    /// <summary>
    /// Copies the eight relation-source-field properties unchanged; within this class it is reached
    /// only from ToFormatSetting.
    /// </summary>
    internal static Database.Models.DashboardItem.RelationSourceField? ToRelationSourceField(this ExternalAdminDashboardItemCreateRelationSourceField? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.RelationSourceField {
            FieldId = source.FieldId,
            FieldType = source.FieldType,
            Column = source.Column,
            Alias = source.Alias,
            DataType = source.DataType,
            ValueFormulaId = source.ValueFormulaId,
            ValueFormula = source.ValueFormula,
            Title = source.Title,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToRelationSourceField; within this class it is reached only from
    /// ToExternalFormatSetting.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateRelationSourceField? ToExternalRelationSourceField(this Database.Models.DashboardItem.RelationSourceField? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateRelationSourceField {
            FieldId = source.FieldId,
            FieldType = source.FieldType,
            Column = source.Column,
            Alias = source.Alias,
            DataType = source.DataType,
            ValueFormulaId = source.ValueFormulaId,
            ValueFormula = source.ValueFormula,
            Title = source.Title,
        };

        return result;
    }

    /// <summary>
    /// Starts the view-model conditional-format chain. GraphConfigPropertyKey is copied, and each
    /// TargetRelated entry goes to ToTargetFieldRelatedConditionalFormat, which maps its
    /// DataRelated entries, which in turn map their rules.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatViewModel? ToConditionalFormatViewModel(this ExternalAdminDashboardItemCreateConditionalFormatViewModel? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatViewModel {
            GraphConfigPropertyKey = source.GraphConfigPropertyKey,
        };
        // Unlike Formats and Rules on the database side, a null TargetRelated stays null here.
        // Code reading the result must handle both a null list and an empty one.
        result.TargetRelated = source.TargetRelated?.Select(ToTargetFieldRelatedConditionalFormat).ToList();

        return result;
    }

    /// <summary>
    /// Reverse of ToConditionalFormatViewModel, also keeping a null TargetRelated as null. Both
    /// reference-line settings mappers use this method on the outbound side.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateConditionalFormatViewModel? ToExternalConditionalFormatViewModel(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateConditionalFormatViewModel {
            GraphConfigPropertyKey = source.GraphConfigPropertyKey,
            TargetRelated = source.TargetRelated?.Select(ToExternalTargetFieldRelatedConditionalFormat).ToList(),
        };

        return result;
    }

    /// <summary>
    /// Maps one target-field entry. FieldKey and ColumnAlias are copied, and DataRelated entries go
    /// through ToDataRelatedConditionalFormat.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.TargetFieldRelatedConditionalFormatViewModel? ToTargetFieldRelatedConditionalFormat(this ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.TargetFieldRelatedConditionalFormatViewModel {
            FieldKey = source.FieldKey,
            ColumnAlias = source.ColumnAlias,
        };
        // A null DataRelated stays null rather than becoming an empty list.
        result.DataRelated = source.DataRelated?.Select(ToDataRelatedConditionalFormat).ToList();

        return result;
    }

    /// <summary>
    /// Reverse of ToTargetFieldRelatedConditionalFormat, with the same null-preserving handling of
    /// DataRelated.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat? ToExternalTargetFieldRelatedConditionalFormat(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.TargetFieldRelatedConditionalFormatViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat {
            FieldKey = source.FieldKey,
            ColumnAlias = source.ColumnAlias,
        };
        result.DataRelated = source.DataRelated?.Select(ToExternalDataRelatedConditionalFormat).ToList();

        return result;
    }

    /// <summary>
    /// Data is copied, Rules go through ToConditionalFormatRule, and Target is converted with
    /// ToEnum into the internal ConditionalFormatTargets enum.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.DataRelatedConditionalFormatViewModel? ToDataRelatedConditionalFormat(this ExternalAdminDashboardItemCreateDataRelatedConditionalFormat? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.DataRelatedConditionalFormatViewModel {
            Data = source.Data,
        };
        // A null Rules list stays null here, unlike the database-side setting rules.
        result.Rules = source.Rules?.Select(ToConditionalFormatRule).ToList();
        // The null-conditional call leaves Target null when the source has none, so ToEnum runs
        // only on a present value.
        result.Target = source.Target?.ToEnum<Core.Enums.DataConfigsAdditional.ConditionalFormatTargets>();

        return result;
    }

    /// <summary>
    /// Reverse of ToDataRelatedConditionalFormat. Target becomes an
    /// ExternalConditionalFormatTargets value through ToEnum, and that step is again skipped when
    /// Target is null.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDataRelatedConditionalFormat? ToExternalDataRelatedConditionalFormat(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.DataRelatedConditionalFormatViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateDataRelatedConditionalFormat {
            Data = source.Data,
        };
        result.Rules = source.Rules?.Select(ToExternalConditionalFormatRule).ToList();
        result.Target = source.Target?.ToEnum<Core.Enums.External.ExternalConditionalFormatTargets>();

        return result;
    }

    /// <summary>
    /// Copies a rule's Key, Then, SortOrder and the three field keys. SortOrder is carried over as
    /// a value only; list order is not rearranged by it here.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatRuleViewModel? ToConditionalFormatRule(this ExternalAdminDashboardItemCreateConditionalFormatRule? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatRuleViewModel {
            Key = source.Key,
            Then = source.Then,
            SortOrder = source.SortOrder,
            FormulaFieldKey = source.FormulaFieldKey,
            MinFieldKey = source.MinFieldKey,
            MaxFieldKey = source.MaxFieldKey,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToConditionalFormatRule, copying the same six fields.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateConditionalFormatRule? ToExternalConditionalFormatRule(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatRuleViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateConditionalFormatRule {
            Key = source.Key,
            Then = source.Then,
            SortOrder = source.SortOrder,
            FormulaFieldKey = source.FormulaFieldKey,
            MinFieldKey = source.MinFieldKey,
            MaxFieldKey = source.MaxFieldKey,
        };

        return result;
    }

    /// <summary>
    /// Copies only Source; ToReferenceLine uses this for a reference line's conditional display.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalDisplayViewModel? ToConditionalDisplay(this ExternalAdminDashboardItemCreateConditionalDisplay? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalDisplayViewModel {
            Source = source.Source,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToConditionalDisplay, copying Source.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateConditionalDisplay? ToExternalConditionalDisplay(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalDisplayViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateConditionalDisplay {
            Source = source.Source,
        };

        return result;
    }

    /// <summary>
    /// Builds pivot-table settings. DrillState and MeasuresPosition each go through their own
    /// mapper, so either can be null in the result while the other is set.
    /// </summary>
    internal static global::ZaldeTec.SerializationTypes.DashboardItem.PivotTableConfigs? ToPivotTableConfigs(this ExternalAdminDashboardItemCreatePivotTableConfigs? source)
    {
        if (source is null)
            return null;
        var result = new global::ZaldeTec.SerializationTypes.DashboardItem.PivotTableConfigs {
            // ToDrillState in turn maps CurrentMaxDrillLevel through ToDrillLevel, making this a
            // three-level conversion.
            DrillState = source.DrillState.ToDrillState(),
            MeasuresPosition = source.MeasuresPosition.ToMeasuresPosition(),
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToPivotTableConfigs, using the ToExternal counterparts for both nested objects.
    /// </summary>
    internal static ExternalAdminDashboardItemCreatePivotTableConfigs? ToExternalPivotTableConfigs(this global::ZaldeTec.SerializationTypes.DashboardItem.PivotTableConfigs? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreatePivotTableConfigs {
            DrillState = source.DrillState.ToExternalDrillState(),
            MeasuresPosition = source.MeasuresPosition.ToExternalMeasuresPosition(),
        };

        return result;
    }

    /// <summary>
    /// Builds a drill state. VisibleColumns and VisibleRowKeys are assigned as they are, and only
    /// CurrentMaxDrillLevel needs a nested conversion.
    /// </summary>
    internal static global::ZaldeTec.SerializationTypes.DashboardItem.DrillState? ToDrillState(this ExternalAdminDashboardItemCreateDrillState? source)
    {
        if (source is null)
            return null;
        var result = new global::ZaldeTec.SerializationTypes.DashboardItem.DrillState {
            VisibleColumns = source.VisibleColumns,
            VisibleRowKeys = source.VisibleRowKeys,
            CurrentMaxDrillLevel = source.CurrentMaxDrillLevel.ToDrillLevel(),
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToDrillState; CurrentMaxDrillLevel goes through ToExternalDrillLevel.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDrillState? ToExternalDrillState(this global::ZaldeTec.SerializationTypes.DashboardItem.DrillState? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateDrillState {
            VisibleColumns = source.VisibleColumns,
            VisibleRowKeys = source.VisibleRowKeys,
            CurrentMaxDrillLevel = source.CurrentMaxDrillLevel.ToExternalDrillLevel(),
        };

        return result;
    }

    /// <summary>
    /// Assigns a drill level's Columns and Rows directly.
    /// </summary>
    internal static global::ZaldeTec.SerializationTypes.DashboardItem.DrillLevel? ToDrillLevel(this ExternalAdminDashboardItemCreateDrillLevel? source)
    {
        if (source is null)
            return null;
        var result = new global::ZaldeTec.SerializationTypes.DashboardItem.DrillLevel {
            Columns = source.Columns,
            Rows = source.Rows,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToDrillLevel, assigning Columns and Rows directly.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDrillLevel? ToExternalDrillLevel(this global::ZaldeTec.SerializationTypes.DashboardItem.DrillLevel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateDrillLevel {
            Columns = source.Columns,
            Rows = source.Rows,
        };

        return result;
    }

    /// <summary>
    /// Copies MeasuresInRows and Index; no range check is applied to Index.
    /// </summary>
    internal static global::ZaldeTec.SerializationTypes.DashboardItem.MeasuresPosition? ToMeasuresPosition(this ExternalAdminDashboardItemCreateMeasuresPosition? source)
    {
        if (source is null)
            return null;
        var result = new global::ZaldeTec.SerializationTypes.DashboardItem.MeasuresPosition {
            MeasuresInRows = source.MeasuresInRows,
            Index = source.Index,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToMeasuresPosition, copying both values.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateMeasuresPosition? ToExternalMeasuresPosition(this global::ZaldeTec.SerializationTypes.DashboardItem.MeasuresPosition? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateMeasuresPosition {
            MeasuresInRows = source.MeasuresInRows,
            Index = source.Index,
        };

        return result;
    }

    /// <summary>
    /// Builds an extra hint. FlatDataConfigs goes through the ToFlatDataConfigs extension, and
    /// CurrentKeys is assigned as is.
    /// </summary>
    internal static global::ZaldeTec.SerializationTypes.DashboardItem.ExtraHint? ToExtraHint(this ExternalAdminDashboardItemCreateExtraHint? source)
    {
        if (source is null)
            return null;
        var result = new global::ZaldeTec.SerializationTypes.DashboardItem.ExtraHint {
            FlatDataConfigs = source.FlatDataConfigs.ToFlatDataConfigs(),
            CurrentKeys = source.CurrentKeys,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToExtraHint; FlatDataConfigs goes through ToExternalFlatDataConfigs.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateExtraHint? ToExternalExtraHint(this global::ZaldeTec.SerializationTypes.DashboardItem.ExtraHint? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateExtraHint {
            FlatDataConfigs = source.FlatDataConfigs.ToExternalFlatDataConfigs(),
            CurrentKeys = source.CurrentKeys,
        };

        return result;
    }

    /// <summary>
    /// Copies ExpressionId, Title and Value of a variable override; Value is not evaluated or
    /// checked against the expression.
    /// </summary>
    internal static global::ZaldeTec.SerializationTypes.DashboardItem.VariableOverride? ToVariableOverride(this ExternalAdminDashboardItemCreateVariableOverride? source)
    {
        if (source is null)
            return null;
        var result = new global::ZaldeTec.SerializationTypes.DashboardItem.VariableOverride {
            ExpressionId = source.ExpressionId,
            Title = source.Title,
            Value = source.Value,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToVariableOverride, copying the same three fields.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateVariableOverride? ToExternalVariableOverride(this global::ZaldeTec.SerializationTypes.DashboardItem.VariableOverride? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateVariableOverride {
            ExpressionId = source.ExpressionId,
            Title = source.Title,
            Value = source.Value,
        };

        return result;
    }

    /// <summary>
    /// Builds a geo map layer. StructureType is converted with ToEnum into
    /// GeoMapVisualizationStructureItemType by a direct call, not a null-conditional one. Params
    /// goes through ToGeoParameters, and the remaining fields are copied.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.GeoMapVisualizationStructureItem? ToGeoLayer(this ExternalAdminDashboardItemCreateGeoLayer? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.GeoMapVisualizationStructureItem {
            Key = source.Key,
            StructureType = source.StructureType.ToEnum<Database.Models.DashboardItem.Geo.Enums.GeoMapVisualizationStructureItemType>(),
            Name = source.Name,
            SortOrder = source.SortOrder,
            CoordinateSystem = source.CoordinateSystem,
            Opacity = source.Opacity,
            Params = source.Params.ToGeoParameters(),
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoLayer. StructureType is converted into
    /// ExternalGeoMapVisualizationStructureItemType, and Params through ToExternalGeoParameters.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoLayer? ToExternalGeoLayer(this Database.Models.DashboardItem.Geo.GeoMapVisualizationStructureItem? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoLayer {
            Key = source.Key,
            StructureType = source.StructureType.ToEnum<Core.Enums.External.ExternalGeoMapVisualizationStructureItemType>(),
            Name = source.Name,
            SortOrder = source.SortOrder,
            CoordinateSystem = source.CoordinateSystem,
            Opacity = source.Opacity,
            Params = source.Params.ToExternalGeoParameters(),
        };

        return result;
    }

    /// <summary>
    /// Builds layer parameters. Size, Point, Line, Fields and Legend each go through their own geo
    /// mapper, and GeoServerId, Layers and Url are copied.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.Parameters? ToGeoParameters(this ExternalAdminDashboardItemCreateGeoParameters? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.Parameters {
            Size = source.Size.ToGeoSize(),
            Point = source.Point.ToGeoPoint(),
            Line = source.Line.ToGeoLine(),
            Fields = source.Fields.ToGeoShelves(),
            Legend = source.Legend.ToGeoLegend(),
            GeoServerId = source.GeoServerId,
        };
        // Type is optional: it is converted into GenerationSourceType only when present and
        // otherwise stays null.
        result.Type = source.Type?.ToEnum<Database.Models.DashboardItem.Geo.GenerationSourceType>();
        result.Layers = source.Layers;
        result.Url = source.Url;

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoParameters. Type is converted into ExternalGenerationSourceType only when
    /// present.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoParameters? ToExternalGeoParameters(this Database.Models.DashboardItem.Geo.Parameters? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoParameters {
            Size = source.Size.ToExternalGeoSize(),
            Point = source.Point.ToExternalGeoPoint(),
            Line = source.Line.ToExternalGeoLine(),
            Fields = source.Fields.ToExternalGeoShelves(),
            Legend = source.Legend.ToExternalGeoLegend(),
            GeoServerId = source.GeoServerId,
        };
        result.Type = source.Type?.ToEnum<Core.Enums.External.ExternalGenerationSourceType>();
        result.Layers = source.Layers;
        result.Url = source.Url;

        return result;
    }

    /// <summary>
    /// Copies IsEnabledRange, ExactValue, Min and Max together. No choice between the exact value
    /// and the range is made here, so both sets of values travel even when only one is in use.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.Size? ToGeoSize(this ExternalAdminDashboardItemCreateGeoSize? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.Size {
            IsEnabledRange = source.IsEnabledRange,
            ExactValue = source.ExactValue,
            Min = source.Min,
            Max = source.Max,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoSize, copying all four values.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoSize? ToExternalGeoSize(this Database.Models.DashboardItem.Geo.Size? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoSize {
            IsEnabledRange = source.IsEnabledRange,
            ExactValue = source.ExactValue,
            Min = source.Min,
            Max = source.Max,
        };

        return result;
    }

    /// <summary>
    /// Converts a point's Type into PointFormType with a direct ToEnum call and copies Color.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.Point? ToGeoPoint(this ExternalAdminDashboardItemCreateGeoPoint? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.Point {
            Type = source.Type.ToEnum<Database.Models.DashboardItem.Geo.Enums.PointFormType>(),
            Color = source.Color,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoPoint; Type becomes ExternalPointFormType.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoPoint? ToExternalGeoPoint(this Database.Models.DashboardItem.Geo.Point? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoPoint {
            Type = source.Type.ToEnum<Core.Enums.External.ExternalPointFormType>(),
            Color = source.Color,
        };

        return result;
    }

    /// <summary>
    /// Thickness and Color are copied. StartSymbol and EndSymbol are each converted into EdgeShape
    /// only when present, so a line can have neither, one or both end symbols.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.Line? ToGeoLine(this ExternalAdminDashboardItemCreateGeoLine? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.Line {
            Thickness = source.Thickness,
        };
        result.StartSymbol = source.StartSymbol?.ToEnum<Database.Models.DashboardItem.Geo.Enums.EdgeShape>();
        result.EndSymbol = source.EndSymbol?.ToEnum<Database.Models.DashboardItem.Geo.Enums.EdgeShape>();
        result.Color = source.Color;

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoLine; the end symbols become ExternalEdgeShape values, again only when
    /// present.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoLine? ToExternalGeoLine(this Database.Models.DashboardItem.Geo.Line? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoLine {
            Thickness = source.Thickness,
        };
        result.StartSymbol = source.StartSymbol?.ToEnum<Core.Enums.External.ExternalEdgeShape>();
        result.EndSymbol = source.EndSymbol?.ToEnum<Core.Enums.External.ExternalEdgeShape>();
        result.Color = source.Color;

        return result;
    }

    /// <summary>
    /// Assigns the shelf contents Coordinates, Labels and Size as they are.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.Shelves? ToGeoShelves(this ExternalAdminDashboardItemCreateGeoShelves? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.Shelves {
            Coordinates = source.Coordinates,
            Labels = source.Labels,
            Size = source.Size,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoShelves.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoShelves? ToExternalGeoShelves(this Database.Models.DashboardItem.Geo.Shelves? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoShelves {
            Coordinates = source.Coordinates,
            Labels = source.Labels,
            Size = source.Size,
        };

        return result;
    }

    /// <summary>
    /// Copies the five legend display fields: Enabled, RowSplit, Font, FontSize and FontColor.
    /// </summary>
    internal static Database.Models.DashboardItem.Geo.Legend? ToGeoLegend(this ExternalAdminDashboardItemCreateGeoLegend? source)
    {
        if (source is null)
            return null;
        var result = new Database.Models.DashboardItem.Geo.Legend {
            Enabled = source.Enabled,
            RowSplit = source.RowSplit,
            Font = source.Font,
            FontSize = source.FontSize,
            FontColor = source.FontColor,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToGeoLegend.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateGeoLegend? ToExternalGeoLegend(this Database.Models.DashboardItem.Geo.Legend? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateGeoLegend {
            Enabled = source.Enabled,
            RowSplit = source.RowSplit,
            Font = source.Font,
            FontSize = source.FontSize,
            FontColor = source.FontColor,
        };

        return result;
    }

    /// <summary>
    /// Returns null not only for a null source but also when Properties is null. A source with Type
    /// set and Properties null therefore maps to no object at all. The outward method below has no
    /// such check and keeps Type alongside a null Properties.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.CustomTypeProperties? ToCustomTypeProperties(this ExternalAdminDashboardItemCreateCustomTypeProperties? source)
    {
        if (source?.Properties is null)
            return null;

        // Builds through the two-argument constructor. Because of the earlier check,
        // ToCustomValueFormulaProperties always receives a non-null source here.
        return new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.CustomTypeProperties(source.Type.ToEnum<Core.SerializationTypes.NewDashboardItem.Models.Enums.TypePropertiesValue>(), source.Properties.ToCustomValueFormulaProperties());
    }

    /// <summary>
    /// Reverse of ToCustomTypeProperties. Type is converted into ExternalTypePropertiesValue, and
    /// Properties may come back null.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateCustomTypeProperties? ToExternalCustomTypeProperties(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.CustomTypeProperties? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateCustomTypeProperties {
            Type = source.Type.ToEnum<Core.Enums.External.ExternalTypePropertiesValue>(),
            Properties = source.Properties.ToExternalCustomValueFormulaProperties(),
        };

        return result;
    }

    /// <summary>
    /// Copies Id, Formula, IsSqlMode, Title and ExpressionId. The formula text is passed along
    /// unparsed whatever IsSqlMode says.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfig.CustomValueMeasureFormulaDataConfigItemProperties? ToCustomValueFormulaProperties(this ExternalAdminDashboardItemCreateCustomValueFormulaProperties? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfig.CustomValueMeasureFormulaDataConfigItemProperties {
            Id = source.Id,
            Formula = source.Formula,
            IsSqlMode = source.IsSqlMode,
            Title = source.Title,
            ExpressionId = source.ExpressionId,
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToCustomValueFormulaProperties, copying the same five fields.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateCustomValueFormulaProperties? ToExternalCustomValueFormulaProperties(this Core.SerializationTypes.NewDashboardItem.Models.DataConfig.CustomValueMeasureFormulaDataConfigItemProperties? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateCustomValueFormulaProperties {
            Id = source.Id,
            Formula = source.Formula,
            IsSqlMode = source.IsSqlMode,
            Title = source.Title,
            ExpressionId = source.ExpressionId,
        };

        return result;
    }

    /// <summary>
    /// Builds a reference line. Key, Axis, SortOrder and IsConditionalDisplayEnabled are copied,
    /// while Line, Mark and ConditionalDisplayViewModel each go through their own mapper. The
    /// enabled flag and the display model are not checked against each other.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel? ToReferenceLine(this ExternalAdminDashboardItemCreateReferenceLine? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel {
            Key = source.Key,
            Axis = source.Axis,
            SortOrder = source.SortOrder,
            IsConditionalDisplayEnabled = source.IsConditionalDisplayEnabled,
            Line = source.Line.ToReferenceLineSettings(),
            Mark = source.Mark.ToReferenceLineMarkSettings(),
            ConditionalDisplayViewModel = source.ConditionalDisplayViewModel.ToConditionalDisplay(),
        };

        return result;
    }

    /// <summary>
    /// Reverse of ToReferenceLine, using the ToExternal counterpart for each nested object.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateReferenceLine? ToExternalReferenceLine(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateReferenceLine {
            Key = source.Key,
            Axis = source.Axis,
            SortOrder = source.SortOrder,
            IsConditionalDisplayEnabled = source.IsConditionalDisplayEnabled,
            Line = source.Line.ToExternalReferenceLineSettings(),
            Mark = source.Mark.ToExternalReferenceLineMarkSettings(),
            ConditionalDisplayViewModel = source.ConditionalDisplayViewModel.ToExternalConditionalDisplay(),
        };

        return result;
    }

    /// <summary>
    /// Copies Type, Color and Value of the line. Each conditional-formatting entry goes through
    /// ToConditionalFormatViewModel.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.LineSettingsViewModel? ToReferenceLineSettings(this ExternalAdminDashboardItemCreateReferenceLineSettings? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.LineSettingsViewModel {
            Type = source.Type,
            Color = source.Color,
            Value = source.Value,
        };
        // A null ConditionalFormatting stays null, following the view-model side's null-preserving
        // rule.
        result.ConditionalFormatting = source.ConditionalFormatting?.Select(ToConditionalFormatViewModel).ToList();

        return result;
    }

    /// <summary>
    /// Reverse of ToReferenceLineSettings, with the same null-preserving list handling.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateReferenceLineSettings? ToExternalReferenceLineSettings(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.LineSettingsViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateReferenceLineSettings {
            Type = source.Type,
            Color = source.Color,
            Value = source.Value,
        };
        result.ConditionalFormatting = source.ConditionalFormatting?.Select(ToExternalConditionalFormatViewModel).ToList();

        return result;
    }

    /// <summary>
    /// Copies the thirteen mark display fields, from Enabled through DecimalPlaces.
    /// ConditionalFormatting is mapped like the line settings, so the mark and the line can carry
    /// separate conditional formats.
    /// </summary>
    internal static Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.MarkSettingsViewModel? ToReferenceLineMarkSettings(this ExternalAdminDashboardItemCreateReferenceLineMarkSettings? source)
    {
        if (source is null)
            return null;
        var result = new Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.MarkSettingsViewModel {
            Enabled = source.Enabled,
            Title = source.Title,
            TitleEnabled = source.TitleEnabled,
            ConditionalTitle = source.ConditionalTitle,
            Position = source.Position,
            Font = source.Font,
            FontSize = source.FontSize,
            FontColor = source.FontColor,
            BackgroundColor = source.BackgroundColor,
            BackgroundEnabled = source.BackgroundEnabled,
            Format = source.Format,
            Suffix = source.Suffix,
            DecimalPlaces = source.DecimalPlaces,
        };
        // A null ConditionalFormatting stays null here as well.
        result.ConditionalFormatting = source.ConditionalFormatting?.Select(ToConditionalFormatViewModel).ToList();

        return result;
    }

    /// <summary>
    /// Reverse of ToReferenceLineMarkSettings, copying the same thirteen fields and mapping
    /// ConditionalFormatting through ToExternalConditionalFormatViewModel.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateReferenceLineMarkSettings? ToExternalReferenceLineMarkSettings(this Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.MarkSettingsViewModel? source)
    {
        if (source is null)
            return null;
        var result = new ExternalAdminDashboardItemCreateReferenceLineMarkSettings {
            Enabled = source.Enabled,
            Title = source.Title,
            TitleEnabled = source.TitleEnabled,
            ConditionalTitle = source.ConditionalTitle,
            Position = source.Position,
            Font = source.Font,
            FontSize = source.FontSize,
            FontColor = source.FontColor,
            BackgroundColor = source.BackgroundColor,
            BackgroundEnabled = source.BackgroundEnabled,
            Format = source.Format,
            Suffix = source.Suffix,
            DecimalPlaces = source.DecimalPlaces,
        };
        result.ConditionalFormatting = source.ConditionalFormatting?.Select(ToExternalConditionalFormatViewModel).ToList();

        return result;
    }
}
