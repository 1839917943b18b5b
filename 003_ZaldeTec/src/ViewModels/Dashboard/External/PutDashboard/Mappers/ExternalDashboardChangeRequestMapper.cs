/*
 * Turns an external dashboard change request into the internal CreateOrChangeDashboardViewModel by
 * copying scalar fields as they are and rebuilding nested request objects as view models. The
 * public entry maps the element and each item, and each item maps its typed data configuration,
 * additional configuration and layout through the private helpers. Most nested parts are mapped
 * only when present, so a missing part in the request stays null in the result instead of becoming
 * an empty object. Enum values arrive as values that ToEnum converts into the internal enums.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Element;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Mappers;

internal static class ExternalDashboardChangeRequestMapper
{
    /// <summary>
    /// The element view model is built only when the request has an element, and its four fields
    /// are copied directly. Items go through ToDashboardItemViewModelTyped in their request order,
    /// so a null item list stays null and is not turned into an empty array.
    /// </summary>
    internal static CreateOrChangeDashboardViewModel ToCreateOrChangeDashboardViewModel(this ExternalDashboardChangeRequest request)
    {
        return new CreateOrChangeDashboardViewModel
        {
            ApplicationId = request.ApplicationId,
            Element = request.Element is null ? null : new DashboardElementViewModel
            {
                Name = request.Element.Name,
                Description = request.Element.Description,
                Icon = request.Element.Icon,
                IsPublic = request.Element.IsPublic
            },
            ApplicationFlatGraphConfig = request.ApplicationFlatGraphConfig,
            Items = request.Items?.Select(ToDashboardItemViewModelTyped).ToArray(),
            SelectedThemeId = request.SelectedThemeId,
        };
    }

    /// <summary>
    /// Maps one request item, passing fields such as Id, ParentKey, SortOrder and FlatGraphConfigs
    /// through unchanged. SettingActions and LayoutViewModel are passed to their extension methods
    /// without a null check; ToDashboardItemLayoutViewModel returns null itself when the layout is
    /// null.
    /// </summary>
    private static DashboardItemViewModelTyped ToDashboardItemViewModelTyped(ExternalDashboardChangeItemRequest item)
    {
        return new DashboardItemViewModelTyped
        {
            Title = item.Title,
            TypedDataConfig = item.TypedDataConfig?.ToDictionary(
                pair => pair.Key,
                pair =>
                {
                    // Names the enum by its full namespace, so the SerializationTypes
                    // GraphDataConfigSchemaType is the one parsed from the value's Type.
                    var type = pair.Value.Type.ToEnum<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums.GraphDataConfigSchemaType>();
                    // A null Data stays null rather than becoming an empty list. Otherwise each
                    // entry's Type goes through ToEnum into TypePropertiesValue and its Properties
                    // go through ToInternalFieldProperties, in their original order.
                    var configItems = pair.Value.Data is null
                        ? null
                        : pair.Value.Data.Select(dataItem =>
                                new TypedDataConfigItem(dataItem.Type.ToEnum<TypePropertiesValue>(),
                                    dataItem.Properties.ToInternalFieldProperties()))
                            .ToList();
                    return new TypedDataConfig(type, configItems);
                }),
            TypedDataConfigAdditional = item.TypedDataConfigAdditional?.ToOutPutDataConfigAdditional(),
            FlatDataConfigs = item.FlatDataConfigs?.ToDictionary(pair => pair.Key,
                pair => pair.Value.ToInternalTypeProperties()),
            FlatGraphConfigs = item.FlatGraphConfigs,
            SettingActions = item.SettingActions.ToInternalSettingActions(),
            LayoutViewModel = item.LayoutViewModel.ToDashboardItemLayoutViewModel(),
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
    /// Every collection uses ?. so an absent list or dictionary stays null. Single objects such as
    /// PivotTable, DataTop and VariableControls go to their own extension methods without a null
    /// check, and Uploads is copied as is.
    /// </summary>
    private static OutPutDataConfigAdditional? ToOutPutDataConfigAdditional(
        this ExternalDashboardChangeDataConfigAdditionalRequest additional)
    {
        return additional is null
            ? null
            : new OutPutDataConfigAdditional
            {
                DataFilters = additional.DataFilters?.Select(group => group?.Select(item => item.ToInternalDataFilter())
                        .ToList())
                    .ToList(),
                DataSortList = additional.DataSortList?.Select(item => item.ToInternalSort()).ToList(),
                ConditionalDisplayViewModel =
                    additional.ConditionalDisplayViewModel.ToInternalConditionalDisplay(),
                VariableOverrides = additional.VariableOverrides
                    ?.Select(item => item.ToInternalVariableOverride()).ToList(),
                PivotTable = additional.PivotTable.ToInternalPivotTableConfigs(),
                GeoLayers = additional.GeoLayers?.Select(item => item.ToInternalGeoLayer()).ToList(),
                TypedExtraHints = additional.TypedExtraHints.ToInternalExtraHints(),
                TypedExplorationConfigs = additional.TypedExplorationConfigs.ToInternalTypedExploration(),
                DataTop = additional.DataTop.ToInternalDataTop(),
                ConditionalFormatViewModels = additional.ConditionalFormatViewModels
                    ?.Select(item => item.ToInternalConditionalFormatViewModel()).ToList(),
                ReferenceLineViewModels = additional.ReferenceLineViewModels
                    ?.Select(item => item.ToInternalReferenceLine()).ToList(),
                CardSort = additional.CardSort?.Select(item => item.ToInternalSort()).ToList(),
                AppliedDrill = additional.AppliedDrill?.Select(item => item.ToInternalDrillState()).ToList(),
                TotalsMode = additional.TotalsMode?.ToDictionary(pair => pair.Key,
                    pair => pair.Value.ToEnum<TotalsMode>()),
                VariableControls = additional.VariableControls.ToInternalVariableControl(),
                Uploads = additional.Uploads,
                CustomValuesConfig = additional.CustomValuesConfig?.ToDictionary(pair => pair.Key,
                    pair => pair.Value.ToInternalCustomTypeProperties()),
                FlatDataSort = additional.FlatDataSort?.ToDictionary(pair => pair.Key,
                    pair => pair.Value.ToInternalSort())
            };
    }

    /// <summary>
    /// Returns null for a missing layout, and the caller relies on this because it makes the call
    /// without ?.. Position is also rebuilt only when present, while Width, Height and ZIndex are
    /// copied directly.
    /// </summary>
    private static DashboardItemLayoutViewModel? ToDashboardItemLayoutViewModel(
        this ExternalDashboardChangeLayoutRequest? layout)
    {
        return layout is null
            ? null
            : new DashboardItemLayoutViewModel
            {
                Id = layout.Id,
                DashboardItemId = layout.DashboardItemId,
                Position =
                    layout.Position is null
                        ? null
                        : new DashboardItemLayoutPositionViewModel
                        {
                            X = layout.Position.X,
                            Y = layout.Position.Y
                        },
                Width = layout.Width,
                Height = layout.Height,
                ZIndex = layout.ZIndex
            };
    }
}
