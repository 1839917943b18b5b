using System.Text.Json;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.ViewModels.Dashboard;

/// <summary>
/// A dashboard as opened by a user: the dashboard, its items, the user's applied filters and
/// their undo/redo state, and the application settings the client needs to draw it.
/// </summary>
public sealed class DashboardResponse
{
    public DashboardViewModel Dashboard { get; set; }

    /// <summary>
    /// Items of the dashboard, by ascending id.
    /// </summary>
    public List<DashboardItemViewModelTyped> Items { get; set; } = new();

    /// <summary>
    /// URL template of the map tile layer.
    /// </summary>
    public string? TileLayerUrl { get; set; }

    /// <summary>
    /// Filters the user applied, group by group.
    /// </summary>
    public List<List<DataConfigItem>> AppliedFilters { get; set; } = new();

    /// <summary>
    /// Graph configs shared by the application's dashboards, as raw JSON.
    /// </summary>
    public JsonDocument? ApplicationFlatGraphConfigs { get; set; }

    /// <summary>
    /// An autosaved state of the dashboard exists.
    /// </summary>
    public bool HasAutosavedData { get; set; }

    /// <summary>
    /// The user has saved filters of this dashboard.
    /// </summary>
    public bool HasUserFilters { get; set; }

    public bool HasFilterUndo { get; set; }

    public bool HasFilterRedo { get; set; }

    /// <summary>
    /// Variable values the user set for this dashboard.
    /// </summary>
    public List<VariableOverrideResponse>? VariableOverrides { get; set; }

    public int SelectedThemeId { get; set; }

    /// <summary>
    /// Custom JS visualizations are switched off on this server.
    /// </summary>
    public bool IsJsVisualizationDisabled { get; set; }
}
