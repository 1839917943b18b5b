/*
 * Converts dashboard item configuration in both directions between the external admin create
 * models and the internal serialization and database models. Each To… method has a ToExternal…
 * mirror that copies the same members. Enum members are translated between parallel enum types
 * with ToEnum. The DataConfigAdditional pair is the widest entry point: it fans out to the
 * dictionary, item, properties, settings and exploration mappers here, and to other extension
 * methods such as ToPivotTableConfigs and ToGeoLayer. No state is kept between calls, and most
 * methods return null for a null source, so nullable sub-objects can be chained without guards.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.ExplorationConfigs;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;
using DataConfig = ZaldeTec.Database.Models.DashboardItem.DataConfig;
using DataConfigItem = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem;
using DataConfigItemProperties = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItemProperties;
using DataConfigItemSettings = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItemSettings;
using GeoMapVisualizationStructureItem = ZaldeTec.Database.Models.DashboardItem.Geo.GeoMapVisualizationStructureItem;
using ConfigSortTypeEnum = ZaldeTec.Core.Enums.ConfigSortType;
using ConfigValueTypeEnum = ZaldeTec.Core.Enums.ConfigValueType;
using ExternalGraphDataConfigSchemaTypeEnum = ZaldeTec.Core.Enums.External.ExternalGraphDataConfigSchemaType;
using ExternalConfigSortTypeEnum = ZaldeTec.Core.Enums.External.ExternalConfigSortType;
using ExternalConfigValueTypeEnum = ZaldeTec.Core.Enums.External.ExternalConfigValueType;
using ExternalFilterCategoryEnum = ZaldeTec.Core.Enums.External.ExternalFilterCategory;
using ExternalFilterTypeEnum = ZaldeTec.Core.Enums.External.ExternalFilterType;
using ExternalJoinTypeEnum = ZaldeTec.Core.Enums.External.ExternalJoinType;
using ExternalRowOrColumnTypeEnum = ZaldeTec.Core.Enums.External.ExternalRowOrColumnType;
using ExternalSortAxisEnum = ZaldeTec.Core.Enums.External.ExternalSortAxis;
using ExternalTotalsModeEnum = ZaldeTec.Core.Enums.External.ExternalTotalsMode;
using FilterCategoryEnum = ZaldeTec.Core.Enums.FilterCategory;
using FilterTypeEnum = ZaldeTec.Core.Enums.FilterType;
using GraphDataConfigSchemaTypeEnum = ZaldeTec.Database.Models.Enums.GraphDataConfigSchemaType;
using JoinTypeEnum = ZaldeTec.Core.Enums.JoinType;
using RowOrColumnTypeEnum = ZaldeTec.Core.Enums.RowOrColumnType;
using SortAxisEnum = ZaldeTec.Core.SerializationTypes.DashboardItem.SortAxis;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Mappers;

/// <summary>
/// Stateless extension methods; each converter builds new target objects and never modifies its
/// source.
/// </summary>
internal static class ExternalAdminDashboardItemCreateCommonModelsMapper
{
    /// <summary>
    /// Keeps every key and maps each value with ToDataConfig. A value whose Data is null becomes a
    /// null entry under the same key: {"a": {Type, Data = null}} gives {"a": null}. The ! only
    /// silences the nullable warning and does not stop the null.
    /// </summary>
    internal static Dictionary<string, DataConfig>? ToDataConfigs(this Dictionary<string, ExternalAdminDashboardItemCreateDataConfig>? source)
    {
        // A missing dictionary stays missing rather than becoming empty, so callers can tell "not
        // sent" from "sent empty".
        if (source is null)
        {
            return null;
        }

        // Keys come from an existing dictionary, so ToDictionary cannot hit a duplicate key. The
        // result uses the default key comparer, not the source's comparer.
        var dataConfigs = source.ToDictionary(pair => pair.Key, pair => pair.Value.ToDataConfig()!);
        return dataConfigs;
    }

    /// <summary>
    /// Reverse of ToDataConfigs; a null value becomes a null entry because ToExternalDataConfig
    /// accepts null.
    /// </summary>
    internal static Dictionary<string, ExternalAdminDashboardItemCreateDataConfig>? ToExternalDataConfigs(this Dictionary<string, DataConfig>? source)
    {
        if (source is null)
        {
            return null;
        }

        var dataConfigs = source.ToDictionary(pair => pair.Key, pair => pair.Value.ToExternalDataConfig()!);
        return dataConfigs;
    }

    /// <summary>
    /// Maps a flat key-to-item dictionary. ToDataConfigItem returns null for a null item, so such a
    /// key maps to null instead of being dropped.
    /// </summary>
    internal static Dictionary<string, DataConfigItem>? ToFlatDataConfigs(this Dictionary<string, ExternalAdminDashboardItemCreateDataConfigItem>? source)
    {
        if (source is null)
        {
            return null;
        }

        var dataConfigs = source.ToDictionary(pair => pair.Key, pair => pair.Value.ToDataConfigItem()!);
        return dataConfigs;
    }

    /// <summary>
    /// Reverse of ToFlatDataConfigs, key for key, with null items kept as null entries.
    /// </summary>
    internal static Dictionary<string, ExternalAdminDashboardItemCreateDataConfigItem>? ToExternalFlatDataConfigs(this Dictionary<string, DataConfigItem>? source)
    {
        if (source is null)
        {
            return null;
        }

        var dataConfigs = source.ToDictionary(pair => pair.Key, pair => pair.Value.ToExternalDataConfigItem()!);
        return dataConfigs;
    }


    /// <summary>
    /// The whole config is null whenever Data is null, even if Type is set. Otherwise Type is
    /// converted, and each Data entry is mapped in order by ToDataConfigItem, so null entries stay
    /// as null list elements.
    /// </summary>
    internal static DataConfig? ToDataConfig(this ExternalAdminDashboardItemCreateDataConfig source) =>
        source.Data is not null
            ? new DataConfig(source.Type.ToEnum<GraphDataConfigSchemaTypeEnum>(), source.Data.Select(ToDataConfigItem).ToList())
            : null;

    /// <summary>
    /// Unlike ToDataConfig, a null Data still yields an object with Data left null. So {Type, Data
    /// = null} maps out as an object and maps back in as null.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDataConfig? ToExternalDataConfig(this DataConfig? source) =>
        source is not null
            ? new ExternalAdminDashboardItemCreateDataConfig
            {
                Type = source.Type.ToEnum<ExternalGraphDataConfigSchemaTypeEnum>(),
                Data = source.Data?.Select(ToExternalDataConfigItem).ToList()
            }
            : null;

    /// <summary>
    /// Type and the converted Properties go through the DataConfigItem constructor, and Settings
    /// through the initializer. A null Properties is passed to the constructor as null, because the
    /// ! does not prevent that.
    /// </summary>
    internal static DataConfigItem? ToDataConfigItem(this ExternalAdminDashboardItemCreateDataConfigItem source) =>
        source is not null
            ? new DataConfigItem(source.Type.ToEnum<ConfigValueTypeEnum>(), source.Properties.ToDataConfigItemProperties()!)
            {
                Settings = source.Settings.ToDataConfigItemSettings()
            }
            : null;

    /// <summary>
    /// Mirror of ToDataConfigItem, but every member is set by the initializer; Properties and
    /// Settings are each null when their source is null.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDataConfigItem? ToExternalDataConfigItem(this DataConfigItem? source) =>
        source is not null
            ? new ExternalAdminDashboardItemCreateDataConfigItem
            {
                Type = source.Type.ToEnum<ExternalConfigValueTypeEnum>(),
                Properties = source.Properties.ToExternalDataConfigItemProperties(),
                Settings = source.Settings.ToExternalDataConfigItemSettings()
            }
            : null;

    /// <summary>
    /// Scalar members are assigned unchanged. Each nullable enum member is converted only when
    /// present: ?. keeps null as null and calls ToEnum otherwise. Values and SortingColumnStack are
    /// assigned directly rather than converted. Any member added to the properties types must be
    /// added here and in ToExternalDataConfigItemProperties, or it is silently lost in that
    /// direction.
    /// </summary>
    internal static DataConfigItemProperties? ToDataConfigItemProperties(this ExternalAdminDashboardItemCreateDataConfigItemProperties? source) =>
        source is not null
            ? new DataConfigItemProperties
            {
                Id = source.Id,
                Title = source.Title,
                Enabled = source.Enabled,
                Formula = source.Formula,
                IsSqlMode = source.IsSqlMode,
                OriginalFormula = source.OriginalFormula,
                FilterType = source.FilterType?.ToEnum<FilterTypeEnum>(),
                NotNullSwitch = source.NotNullSwitch,
                Join = source.Join?.ToEnum<JoinTypeEnum>(),
                IsDeleted = source.IsDeleted,
                FilterCategory = source.FilterCategory?.ToEnum<FilterCategoryEnum>(),
                SortType = source.SortType?.ToEnum<ConfigSortTypeEnum>(),
                Values = source.Values,
                Type = source.Type?.ToEnum<ConfigValueTypeEnum>(),
                ApplyFor = source.ApplyFor?.ToEnum<RowOrColumnTypeEnum>(),
                IsPlusMinus = source.IsPlusMinus,
                Axis = source.Axis?.ToEnum<SortAxisEnum>(),
                Key = source.Key,
                SortingColumnStack = source.SortingColumnStack,
                FormatName = source.FormatName,
                Count = source.Count,
                MergeOther = source.MergeOther,
                OtherAlias = source.OtherAlias
            }
            : null;

    /// <summary>
    /// Field-for-field mirror of ToDataConfigItemProperties with the external enum types; the two
    /// lists must stay in the same shape.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDataConfigItemProperties? ToExternalDataConfigItemProperties(this DataConfigItemProperties? source) =>
        source is not null
            ? new ExternalAdminDashboardItemCreateDataConfigItemProperties
            {
                Id = source.Id,
                Title = source.Title,
                Enabled = source.Enabled,
                Formula = source.Formula,
                IsSqlMode = source.IsSqlMode,
                OriginalFormula = source.OriginalFormula,
                FilterType = source.FilterType?.ToEnum<ExternalFilterTypeEnum>(),
                NotNullSwitch = source.NotNullSwitch,
                Join = source.Join?.ToEnum<ExternalJoinTypeEnum>(),
                IsDeleted = source.IsDeleted,
                FilterCategory = source.FilterCategory?.ToEnum<ExternalFilterCategoryEnum>(),
                SortType = source.SortType?.ToEnum<ExternalConfigSortTypeEnum>(),
                Values = source.Values,
                Type = source.Type?.ToEnum<ExternalConfigValueTypeEnum>(),
                ApplyFor = source.ApplyFor?.ToEnum<ExternalRowOrColumnTypeEnum>(),
                IsPlusMinus = source.IsPlusMinus,
                Axis = source.Axis?.ToEnum<ExternalSortAxisEnum>(),
                Key = source.Key,
                SortingColumnStack = source.SortingColumnStack,
                FormatName = source.FormatName,
                Count = source.Count,
                MergeOther = source.MergeOther,
                OtherAlias = source.OtherAlias
            }
            : null;

    /// <summary>
    /// Copies Width and OldWidth unchanged. Exploration item data uses this same mapper, so a
    /// change here affects both.
    /// </summary>
    internal static DataConfigItemSettings? ToDataConfigItemSettings(this ExternalAdminDashboardItemCreateDataConfigItemSettings? source) =>
        source is not null
            ? new DataConfigItemSettings
            {
                Width = source.Width,
                OldWidth = source.OldWidth
            }
            : null;

    /// <summary>
    /// Mirror of ToDataConfigItemSettings, copying Width and OldWidth unchanged.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDataConfigItemSettings? ToExternalDataConfigItemSettings(this DataConfigItemSettings? source) =>
        source is not null
            ? new ExternalAdminDashboardItemCreateDataConfigItemSettings
            {
                Width = source.Width,
                OldWidth = source.OldWidth
            }
            : null;

    /// <summary>
    /// Builds the additional config member by member. List members use ?.ConvertAll, so a null list
    /// stays null, while a non-null list keeps its order and count, including null items mapped to
    /// null. Members that call an extension directly, such as Exploration, ExplorationConfigs,
    /// DataTop and FlatDataSort, rely on that extension returning null for a null source. The
    /// TotalsMode dictionary keeps its keys and converts each value with ToEnum&lt;TotalsMode&gt;.
    /// </summary>
    internal static DataConfigAdditional? ToDataConfigAdditional(this ExternalAdminDashboardItemCreateDataConfigAdditional? source)
    {
        // For a null source no object is built and null is returned.
        if (source is not null)
        {
            // DataFilters is a list of groups. A null group stays null through group?, and each
            // item inside a group goes through ToDataConfigItem. The ! on the method groups only
            // matches the nullable signature ConvertAll expects. Exploration (a dictionary of
            // DataConfig) and ExplorationConfigs (an Exploration object) are separate members with
            // separate mappers.
            var dataConfigAdditional = new DataConfigAdditional
            {
                DataFilters = source.DataFilters?.ConvertAll(group => group?.ConvertAll(ToDataConfigItem!)),
                AppliedDrill = source.AppliedDrill?.ConvertAll(ToDataConfigItem!),
                DataSort = source.DataSort?.ConvertAll(ToDataConfigItem!),
                CardSort = source.CardSort?.ConvertAll(ToDataConfigItem!),
                ConditionalFormat = source.ConditionalFormat?.ConvertAll(x => x.ToConditionalFormat()),
                ConditionalFormatViewModels = source.ConditionalFormatViewModels?.ConvertAll(x => x.ToConditionalFormatViewModel()),
                Exploration = source.Exploration.ToDataConfigs(),
                ExplorationConfigs = source.ExplorationConfigs.ToExploration(),
                Uploads = source.Uploads,
                DataTop = source.DataTop.ToDataConfigItem(),
                PivotTable = source.PivotTable.ToPivotTableConfigs(),
                IsEnabledCondition = source.IsEnabledCondition.ToDataConfigItem(),
                IsEnabledConditionNew = source.IsEnabledConditionNew.ToConditionalFormat(),
                ConditionalDisplayViewModel = source.ConditionalDisplayViewModel.ToConditionalDisplay(),
                CustomHints = source.CustomHints?.ConvertAll(ToDataConfigItem!),
                ExtraHints = source.ExtraHints.ToExtraHint(),
                VariableOverrides = source.VariableOverrides?.ConvertAll(x => x.ToVariableOverride()),
                GeoLayers = source.GeoLayers?.ConvertAll(x => x.ToGeoLayer()),
                FlatDataSort = source.FlatDataSort.ToFlatDataConfigs(),
                CustomValuesConfig = source.CustomValuesConfig?.ToDictionary(pair => pair.Key, pair => pair.Value.ToCustomTypeProperties()!),
                ReferenceLineViewModels = source.ReferenceLineViewModels?.ConvertAll(x => x.ToReferenceLine()),
                TotalsMode = source.TotalsMode?.ToDictionary(pair => pair.Key, pair => pair.Value.ToEnum<TotalsMode>())
            };
            return dataConfigAdditional;
        }

        // Reached only when the source is null.
        return null;
    }

    /// <summary>
    /// Inverse of ToDataConfigAdditional with the same shape. Lists and dictionaries keep order and
    /// keys, null lists and dictionaries stay null, and TotalsMode values are converted to the
    /// external enum.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateDataConfigAdditional? ToExternalDataConfigAdditional(this DataConfigAdditional? source)
    {
        if (source is not null)
        {
            // Each member uses the ToExternal… counterpart of the mapper used in
            // ToDataConfigAdditional. Uploads is assigned directly in both directions.
            var externalDataConfigAdditional = new ExternalAdminDashboardItemCreateDataConfigAdditional
            {
                DataFilters = source.DataFilters?.ConvertAll(group => group?.ConvertAll(ToExternalDataConfigItem!)),
                AppliedDrill = source.AppliedDrill?.ConvertAll(ToExternalDataConfigItem!),
                DataSort = source.DataSort?.ConvertAll(ToExternalDataConfigItem!),
                CardSort = source.CardSort?.ConvertAll(ToExternalDataConfigItem!),
                ConditionalFormat = source.ConditionalFormat?.ConvertAll(x => x.ToExternalConditionalFormat()),
                ConditionalFormatViewModels = source.ConditionalFormatViewModels?.ConvertAll(x => x.ToExternalConditionalFormatViewModel()),
                Exploration = source.Exploration.ToExternalDataConfigs(),
                ExplorationConfigs = source.ExplorationConfigs.ToExternalExploration(),
                Uploads = source.Uploads,
                DataTop = source.DataTop.ToExternalDataConfigItem(),
                PivotTable = source.PivotTable.ToExternalPivotTableConfigs(),
                IsEnabledCondition = source.IsEnabledCondition.ToExternalDataConfigItem(),
                IsEnabledConditionNew = source.IsEnabledConditionNew.ToExternalConditionalFormat(),
                ConditionalDisplayViewModel = source.ConditionalDisplayViewModel.ToExternalConditionalDisplay(),
                CustomHints = source.CustomHints?.ConvertAll(ToExternalDataConfigItem!),
                ExtraHints = source.ExtraHints.ToExternalExtraHint(),
                VariableOverrides = source.VariableOverrides?.ConvertAll(x => x.ToExternalVariableOverride()),
                GeoLayers = source.GeoLayers?.ConvertAll(x => x.ToExternalGeoLayer()),
                FlatDataSort = source.FlatDataSort.ToExternalFlatDataConfigs(),
                CustomValuesConfig = source.CustomValuesConfig?.ToDictionary(pair => pair.Key, pair => pair.Value.ToExternalCustomTypeProperties()!),
                ReferenceLineViewModels = source.ReferenceLineViewModels?.ConvertAll(x => x.ToExternalReferenceLine()),
                TotalsMode = source.TotalsMode?.ToDictionary(pair => pair.Key, pair => pair.Value.ToEnum<ExternalTotalsModeEnum>())
            };
            return externalDataConfigAdditional;
        }

        // Reached only when the source is null.
        return null;
    }

    /// <summary>
    /// Each scheme keeps its key and is mapped with ToExplorationConfigItem, so a null scheme value
    /// becomes a null entry. PlainExplorationSorting and GraphConfigs are assigned unchanged.
    /// </summary>
    internal static Exploration? ToExploration(this ExternalAdminDashboardItemCreateExploration? source) =>
        source is null
            ? null
            : new Exploration
            {
                Schemes = source.Schemes?.ToDictionary(pair => pair.Key, pair => pair.Value.ToExplorationConfigItem()!),
                PlainExplorationSorting = source.PlainExplorationSorting,
                GraphConfigs = source.GraphConfigs
            };

    /// <summary>
    /// Mirror of ToExploration, with schemes mapped through ToExternalExplorationConfigItem and the
    /// other two members assigned unchanged.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateExploration? ToExternalExploration(this Exploration? source) =>
        source is null
            ? null
            : new ExternalAdminDashboardItemCreateExploration
            {
                Schemes = source.Schemes?.ToDictionary(pair => pair.Key, pair => pair.Value.ToExternalExplorationConfigItem()!),
                PlainExplorationSorting = source.PlainExplorationSorting,
                GraphConfigs = source.GraphConfigs
            };

    /// <summary>
    /// Unlike ToDataConfig, a null Data does not null the whole item; the item is still built with
    /// Type converted and Data left null.
    /// </summary>
    internal static ExplorationConfigItem? ToExplorationConfigItem(this ExternalAdminDashboardItemCreateExplorationItem? source) =>
        source is null
            ? null
            : new ExplorationConfigItem
            {
                Type = source.Type.ToEnum<GraphDataConfigSchemaTypeEnum>(),
                Data = source.Data?.Select(ToExplorationConfigItemData).ToList()
            };

    /// <summary>
    /// Mirror of ToExplorationConfigItem; Type is converted to the external schema enum and Data
    /// entries are mapped in order.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateExplorationItem? ToExternalExplorationConfigItem(this ExplorationConfigItem? source) =>
        source is null
            ? null
            : new ExternalAdminDashboardItemCreateExplorationItem
            {
                Type = source.Type.ToEnum<ExternalGraphDataConfigSchemaTypeEnum>(),
                Data = source.Data?.Select(ToExternalExplorationConfigItemData).ToList()
            };

    /// <summary>
    /// DataConfigItemKey and IsEnabled are copied unchanged; Settings goes through the same
    /// settings mapper as data config items.
    /// </summary>
    internal static ExplorationConfigItemData? ToExplorationConfigItemData(this ExternalAdminDashboardItemCreateExplorationItemData? source) =>
        source is null
            ? null
            : new ExplorationConfigItemData
            {
                DataConfigItemKey = source.DataConfigItemKey,
                IsEnabled = source.IsEnabled,
                Settings = source.Settings.ToDataConfigItemSettings()
            };

    /// <summary>
    /// Mirror of ToExplorationConfigItemData; a null Settings stays null.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateExplorationItemData? ToExternalExplorationConfigItemData(this ExplorationConfigItemData? source) =>
        source is null
            ? null
            : new ExternalAdminDashboardItemCreateExplorationItemData
            {
                DataConfigItemKey = source.DataConfigItemKey,
                IsEnabled = source.IsEnabled,
                Settings = source.Settings.ToExternalDataConfigItemSettings()
            };
}
