using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Element;

/// <summary>
/// The dashboard's own settings in a create or change request.
/// </summary>
public sealed class DashboardElementViewModel
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("icon")]
    public byte[]? Icon { get; set; }

    [JsonPropertyName("isPublic")]
    public bool IsPublic { get; set; }
}
