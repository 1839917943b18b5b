/*
 * Extension methods map an external admin create request into an internal
 * DashboardItemCreateRequest wrapping a DashboardItemViewModelOld. They also map a resulting
 * internal item back to the external create response. Data configs, the extra data config and the
 * flat data configs go through ExternalAdminDashboardItemCreateCommonModelsMapper. Layout goes
 * through the private helpers below, and every other field is assigned as it is. The two public
 * methods copy the same set of item fields, so a field added to one direction needs adding to the
 * other for a round trip to keep it.
 */
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Mappers;
internal static class ExternalAdminDashboardItemCreateMapper
{
    /// <summary>
    /// Copies DashboardId plus every item field from the external request into the internal create
    /// shape. The nested layout is converted rather than assigned.
    /// </summary>
    internal static DashboardItemCreateRequest ToDashboardItemCreateRequest(this ExternalAdminDashboardItemCreateRequest request)
        => new()
        {
            DashboardId = request.DashboardId,
            DashboardItem = new DashboardItemViewModelOld
            {
                Id = request.DashboardItem.Id,
                Title = request.DashboardItem.Title,
                DataConfigs = ExternalAdminDashboardItemCreateCommonModelsMapper.ToDataConfigs(request.DashboardItem.DataConfigs),
                DataConfigAdditional = ExternalAdminDashboardItemCreateCommonModelsMapper.ToDataConfigAdditional(request.DashboardItem.DataConfigAdditional),
                FlatDataConfigs = ExternalAdminDashboardItemCreateCommonModelsMapper.ToFlatDataConfigs(request.DashboardItem.FlatDataConfigs),
                LayoutViewModel = request.DashboardItem.LayoutViewModel.ToDashboardItemLayoutViewModel(),
                GraphTypeId = request.DashboardItem.GraphTypeId,
                DataSetId = request.DashboardItem.DataSetId,
                FlatGraphConfigs = request.DashboardItem.FlatGraphConfigs,
                Settings = request.DashboardItem.Settings,
                ParentId = request.DashboardItem.ParentId,
                SelectedTabIndex = request.DashboardItem.SelectedTabIndex,
                ParentKey = request.DashboardItem.ParentKey,
                Key = request.DashboardItem.Key,
                SortOrder = request.DashboardItem.SortOrder,
                Error = request.DashboardItem.Error,
                VisualizationId = request.DashboardItem.VisualizationId
            }
        };

    /// <summary>
    /// Builds the external response straight from the internal item, with the same fields as the
    /// request mapping. It has no DashboardId, because the item itself does not carry one here.
    /// </summary>
    internal static ExternalAdminDashboardItemCreateResponse ToExternalAdminDashboardItemCreateResponse(this DashboardItemViewModelOld item)
        => new()
        {
            Id = item.Id,
            Title = item.Title,
            DataConfigs = ExternalAdminDashboardItemCreateCommonModelsMapper.ToExternalDataConfigs(item.DataConfigs),
            DataConfigAdditional = ExternalAdminDashboardItemCreateCommonModelsMapper.ToExternalDataConfigAdditional(item.DataConfigAdditional),
            FlatDataConfigs = ExternalAdminDashboardItemCreateCommonModelsMapper.ToExternalFlatDataConfigs(item.FlatDataConfigs),
            LayoutViewModel = item.LayoutViewModel.ToExternalAdminDashboardItemCreateLayout(),
            GraphTypeId = item.GraphTypeId,
            DataSetId = item.DataSetId,
            FlatGraphConfigs = item.FlatGraphConfigs,
            Settings = item.Settings,
            ParentId = item.ParentId,
            SelectedTabIndex = item.SelectedTabIndex,
            ParentKey = item.ParentKey,
            Key = item.Key,
            SortOrder = item.SortOrder,
            Error = item.Error,
            VisualizationId = item.VisualizationId
        };

    /// <summary>
    /// A null layout maps to null. A null Position stays null; otherwise a new position is built
    /// with X and Y copied. The result therefore shares neither the layout nor the position object
    /// with the source.
    /// </summary>
    private static DashboardItemLayoutViewModel? ToDashboardItemLayoutViewModel(this ExternalAdminDashboardItemCreateLayout? layout)
        => layout is not null
            ? new()
            {
                Id = layout.Id,
                DashboardItemId = layout.DashboardItemId,
                Position = layout.Position is not null
                    ? new()
                    {
                        X = layout.Position.X,
                        Y = layout.Position.Y
                    }
                    : null,
                Width = layout.Width,
                Height = layout.Height,
                ZIndex = layout.ZIndex
            }
            : null;

    /// <summary>
    /// The inverse of ToDashboardItemLayoutViewModel, with the same null handling for the layout
    /// and its Position. Id, DashboardItemId, Width, Height and ZIndex are copied as they are.
    /// </summary>
    private static ExternalAdminDashboardItemCreateLayout? ToExternalAdminDashboardItemCreateLayout(this DashboardItemLayoutViewModel? layout)
        => layout is not null
            ? new()
            {
                Id = layout.Id,
                DashboardItemId = layout.DashboardItemId,
                Position = layout.Position is not null
                    ? new()
                    {
                        X = layout.Position.X,
                        Y = layout.Position.Y
                    }
                    : null,
                Width = layout.Width,
                Height = layout.Height,
                ZIndex = layout.ZIndex
            }
            : null;
}
