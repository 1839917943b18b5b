/*
 * Defines two input shapes for a dashboard item, both read from the snake_case JSON keys
 * dashboard_id, graph_type_id and options. They differ in the base record they extend.
 */
using ZaldeTec.Models.Enums;

using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;


public sealed record DashboardItemInputViewModelOld : DashboardItemBaseViewModelOld
{
    [JsonPropertyName("dashboard_id")]
    public int DashboardId { get; set; }

    [JsonPropertyName("graph_type_id")]
    public GraphType GraphType { get; set; }

    [JsonPropertyName("options")]
    public DashboardItemViewOptionsViewModel ViewOptions { get; set; }

    /// <summary>
    /// Only the Old record has this nullable key, so a request may leave it out.
    /// </summary>
    [JsonPropertyName("key")]
    public string? Key { get; set; }
}

public record DashboardItemInputViewModelTyped : DashboardItemBaseViewModelTyped
{
    [JsonPropertyName("dashboard_id")]
    public int DashboardId { get; set; }

    [JsonPropertyName("graph_type_id")]
    public GraphType GraphType { get; set; }

    [JsonPropertyName("options")]
    public DashboardItemViewOptionsViewModel ViewOptions { get; set; }
}
