/*
 * Records where a dashboard item sits, how big it is and its stacking order, tied to the item by
 * DashboardItemId.
 */
using System.Text.Json.Serialization;


namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;


public sealed record ExternalAdminDashboardItemCreateLayout
{
    public int Id { get; init; }
    public int DashboardItemId { get; init; }
    
    /// <summary>
    /// These four properties get explicit camel-case JSON names; Id and DashboardItemId keep the
    /// serializer's default naming.
    /// </summary>
    [JsonPropertyName("position")]
    public ExternalAdminDashboardItemCreatePosition Position { get; init; }
    
    [JsonPropertyName("width")]
    public int Width { get; init; }
    
    [JsonPropertyName("height")]
    public int Height { get; init; }
    
    [JsonPropertyName("zIndex")]
    public int ZIndex { get; init; }
}
