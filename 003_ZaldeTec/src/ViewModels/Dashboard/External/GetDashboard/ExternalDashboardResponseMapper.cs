/*
 * Turns an internal dashboard response into the external response shape by copying scalar fields
 * and rebuilding each nested object level by level. ToExternalDashboardResponse is the entry
 * point. It runs each dashboard item through ToExternalDashboardItemResponse, which passes the
 * item's additional data configuration to ToExternalDashboardItemDataConfigAdditionalResponse.
 * Deeper conversions such as filters, sorts, enums, pivot tables and geo layers are delegated to
 * extension methods from the imported mapper and Core extension namespaces. Wherever a nested
 * object or list is null-checked here, a null source gives a null target rather than an empty one.
 * The class keeps no state of its own.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Mappers;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard;

/// <summary>
/// Only ToExternalDashboardResponse is reachable from outside, as an extension on
/// DashboardResponse; the other two methods are private helpers for the item level and the
/// additional-config level.
/// </summary>
internal static class ExternalDashboardResponseMapper
{
    /// <summary>
    /// Items are mapped with ConvertAll, so the output list keeps the source order and count.
    /// AppliedFilters keeps its grouping: each inner group becomes its own list, so two groups of
    /// three filters give two lists of three external filters. VariableOverrides is only a Select
    /// with no ToList, so it is a lazy sequence. It is projected again on every enumeration and
    /// reflects the source collection as it is at that moment.
    /// </summary>
    internal static ExternalDashboardResponse ToExternalDashboardResponse(this DashboardResponse dashboard)
    {
        // The details block and its AccessModifiers are each built only when their source is
        // non-null. A dashboard with details but no access modifiers therefore yields details
        // whose AccessModifiers is null.
        return new ExternalDashboardResponse
        {
            Dashboard = dashboard.Dashboard is null
                ? null
                : new ExternalDashboardDetailsResponse
                {
                    Id = dashboard.Dashboard.Id,
                    Name = dashboard.Dashboard.Name,
                    Description = dashboard.Dashboard.Description,
                    Icon = dashboard.Dashboard.Icon,
                    IsPublic = dashboard.Dashboard.IsPublic,
                    CanEdit = dashboard.Dashboard.CanEdit,
                    CanDelete = dashboard.Dashboard.CanDelete,
                    IsFavorite = dashboard.Dashboard.IsFavorite,
                    AccessModifiers = dashboard.Dashboard.AccessModifiers is null
                        ? null
                        : new ExternalDashboardDetailsResourceModifierResponse
                        {
                            Self = dashboard.Dashboard.AccessModifiers.Self,
                            Children = dashboard.Dashboard.AccessModifiers.Children,
                            Parent = dashboard.Dashboard.AccessModifiers.Parent
                        },
                    ApplicationId = dashboard.Dashboard.ApplicationId,
                    HasBookmarks = dashboard.Dashboard.HasBookmarks
                },
            Items = dashboard.Items?.ConvertAll(ToExternalDashboardItemResponse),
            TileLayerUrl = dashboard.TileLayerUrl,
            AppliedFilters = dashboard.AppliedFilters?
                .Select((IEnumerable<DataConfigItem> group) =>
                    group
                        .Select((DataConfigItem item) => item.ToExternalAppliedFilterItem())
                        .ToList()
                )
                .ToList(),
            ApplicationFlatGraphConfigs = dashboard.ApplicationFlatGraphConfigs,
            HasAutosavedData = dashboard.HasAutosavedData,
            HasUserFilters = dashboard.HasUserFilters,
            HasFilterUndo = dashboard.HasFilterUndo,
            HasFilterRedo = dashboard.HasFilterRedo,
            VariableOverrides = dashboard.VariableOverrides?.Select((VariableOverrideResponse item) => new ExternalDashboardVariableOverrideResponse
            {
                Id = item.Id,
                Value = item.Value
            }),
            SelectedThemeId = dashboard.SelectedThemeId,
            IsJsVisualizationDisabled = dashboard.IsJsVisualizationDisabled
        };
    }

    /// <summary>
    /// Used as a method group by ConvertAll in the entry point, once per dashboard item.
    /// TypedDataConfig and FlatDataConfigs keep their keys, and only the values are converted. In
    /// each typed config, the schema type and every data item's type are turned into external enums
    /// with ToEnum. The properties are converted by ToExternalFieldProperties.
    /// </summary>
    private static ExternalDashboardItemResponse ToExternalDashboardItemResponse(DashboardItemViewModelTyped item)
    {
        // Layout and its Position are guarded separately, so a layout without a position still
        // maps, with a null Position. SettingActions goes to its converter without a null check
        // here, so that converter decides what happens when it is null.
        return new ExternalDashboardItemResponse
        {
            Title = item.Title,
            TypedDataConfig = item.TypedDataConfig?
                .ToDictionary(
                    pair => pair.Key,
                    pair => new ExternalDashboardItemDataConfigResponse
                    {
                        Type = pair.Value.Type.ToEnum<ExternalGraphDataConfigSchemaType>(),
                        Data = pair.Value.Data?.ConvertAll((TypedDataConfigItem dataItem) => new ExternalDashboardItemTypedDataConfigItemResponse
                        {
                            Type = dataItem.Type.ToEnum<ExternalTypePropertiesValue>(),
                            Properties = dataItem.Properties.ToExternalFieldProperties()
                        })
                    }
                ),
            TypedDataConfigAdditional = item.TypedDataConfigAdditional.ToExternalDashboardItemDataConfigAdditionalResponse(),
            FlatDataConfigs = item.FlatDataConfigs?.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToExternalTypeProperties()
            ),
            SettingActions = item.SettingActions.ToExternalSettingActions(),
            LayoutViewModel = item.LayoutViewModel is null
                ? null
                : new ExternalDashboardItemLayoutResponse
                {
                    Id = item.LayoutViewModel.Id,
                    DashboardItemId = item.LayoutViewModel.DashboardItemId,
                    Position = item.LayoutViewModel.Position is null
                        ? null
                        : new ExternalDashboardItemPositionResponse
                        {
                            X = item.LayoutViewModel.Position.X,
                            Y = item.LayoutViewModel.Position.Y
                        },
                    Width = item.LayoutViewModel.Width,
                    Height = item.LayoutViewModel.Height,
                    ZIndex = item.LayoutViewModel.ZIndex
                },
            FlatGraphConfigs = item.FlatGraphConfigs,
            Id = item.Id,
            GraphTypeId = item.GraphTypeId,
            SelectedTabIndex = item.SelectedTabIndex,
            ParentId = item.ParentId,
            ParentKey = item.ParentKey,
            Key = item.Key,
            SortOrder = item.SortOrder,
            Error = item.Error,
            VisualizationId = item.VisualizationId
        };
    }

    /// <summary>
    /// Declared on a nullable receiver, so the item mapper can call it directly on a possibly null
    /// TypedDataConfigAdditional and get null back.
    /// </summary>
    private static ExternalDashboardItemDataConfigAdditionalResponse? ToExternalDashboardItemDataConfigAdditionalResponse(this OutPutDataConfigAdditional? additional)
    {
        // In DataFilters, a null outer list gives null, while a null inner group stays a null
        // entry in its slot. For example, [[a, b], null] becomes [[a', b'], null], keeping group
        // positions aligned. DataSortList and CardSort both use ToExternalSort, and FlatDataSort
        // applies it to each dictionary value. TotalsMode values become ExternalTotalsMode through
        // ToEnum. Uploads is assigned unchanged. PivotTable, TypedExtraHints,
        // TypedExplorationConfigs, DataTop and VariableControls reach their converters without a
        // null check here.
        return additional is null
            ? null
            : new ExternalDashboardItemDataConfigAdditionalResponse
            {
                DataFilters = additional.DataFilters?.ConvertAll((List<DataFilterProperties> group) =>
                    group?.ConvertAll((DataFilterProperties item) => item.ToExternalDataFilter())
                ),
                DataSortList = additional.DataSortList?.ConvertAll((SortProperties item) => item.ToExternalSort()),
                ConditionalDisplayViewModel = additional.ConditionalDisplayViewModel is null
                    ? null
                    : new ExternalDashboardItemConditionalDisplayResponse
                    {
                        Source = additional.ConditionalDisplayViewModel.Source
                    },
                VariableOverrides = additional.VariableOverrides?.ConvertAll(ExternalDashboardTypedResponseMapper.ToExternalVariableOverride),
                PivotTable = additional.PivotTable.ToExternalPivotTableConfigs(),
                GeoLayers = additional.GeoLayers?.ConvertAll((item) => item.ToExternalGeoLayer()),
                TypedExtraHints = additional.TypedExtraHints.ToExternalExtraHints(),
                TypedExplorationConfigs = additional.TypedExplorationConfigs.ToExternalTypedExploration(),
                DataTop = additional.DataTop.ToExternalDataTop(),
                ConditionalFormatViewModels = additional.ConditionalFormatViewModels?.ConvertAll((item) => item.ToExternalConditionalFormatViewModel()),
                ReferenceLineViewModels = additional.ReferenceLineViewModels?.ConvertAll((item) => item.ToExternalReferenceLine()),
                CardSort = additional.CardSort?.ConvertAll((SortProperties item) => item.ToExternalSort()),
                AppliedDrill = additional.AppliedDrill?.ConvertAll((DrillStateProperties item) => item.ToExternalDrillState()),
                TotalsMode = additional.TotalsMode?.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.ToEnum<ExternalTotalsMode>()
                ),
                VariableControls = additional.VariableControls.ToExternalVariableControl(),
                Uploads = additional.Uploads,
                CustomValuesConfig = additional.CustomValuesConfig?.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.ToExternalCustomTypeProperties()
                ),
                FlatDataSort = additional.FlatDataSort?.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.ToExternalSort()
                )
            };
    }
}
