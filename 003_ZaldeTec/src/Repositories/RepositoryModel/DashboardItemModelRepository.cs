/*
 * Record holding one dashboard item's stored values, keyed by an int Id through IEntity<int>. It
 * has no logic; the graph settings are kept as raw JSON.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Interfaces.Models;
using System.Text.Json;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DashboardItemModelRepository : IEntity<int>
{
    public int Id { get; set; }
    
    public string Title { get; set; } = default!;
    
    public int DashboardId { get; set; }
    
    public GraphType GraphType { get; set; }

	/// <summary>
	/// This is null until assigned, since default! only silences the compiler; JsonDocument is
	/// IDisposable.
	/// </summary>
	public JsonDocument FlatGraphConfigs { get; set; } = default!;

	public int? ParentItemId { get; set; }

	public int ViewSettingsId { get; set; }

	public int? VisualizationId { get; set; }

    public int SortOrder { get; set; }
}
