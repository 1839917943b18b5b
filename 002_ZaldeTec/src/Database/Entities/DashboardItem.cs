using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A visual element of a dashboard. Items can nest: ParentItemId points at the containing item and
/// ChildItems lists the items it contains. The graph and data settings are jsonb documents.
/// </summary>
public class DashboardItem : IEntity<int>
{
    [Key]
    public int Id { get; set; }

    public string? Title { get; set; }

    public GraphType GraphType { get; set; }

    public int DashboardId { get; set; }
    public Dashboard Dashboard { get; set; }

    public int? ParentItemId { get; set; }
    public List<DashboardItem> ChildItems { get; set; } = [];

    public int? VisualizationId { get; set; }

    /// <summary>
    /// Graph settings keyed by flat (hashed) key, as in Application.FlatGraphConfigs.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public JsonDocument? FlatGraphConfigs { get; set; }

    /// <summary>
    /// Data settings keyed by flat (hashed) key.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public JsonDocument? FlatDataConfigs { get; set; }

    [Column(TypeName = "jsonb")]
    public Dictionary<string, DataConfig>? DataConfigsTyped { get; set; }

    [Column(TypeName = "jsonb")]
    public DataConfigAdditional? DataConfigsAdditionalTyped { get; set; }

    [Column(TypeName = "jsonb")]
    public JsonDocument? Settings { get; set; }

    /// <summary>
    /// The navigation actions of the item's buttons and images (NavigationActionConfiguration).
    /// </summary>
    public ICollection<NavigationAction> NavigationAction { get; set; } = [];

    public List<DashboardItemField> DashboardItemFields { get; set; } = [];

    /// <summary>
    /// The custom value display settings of the item (CustomValuesConfig.DashboardItem).
    /// </summary>
    public List<DataConfigsAdditional.CustomValuesConfig> CustomValuesConfigs { get; set; } = [];

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }
}
