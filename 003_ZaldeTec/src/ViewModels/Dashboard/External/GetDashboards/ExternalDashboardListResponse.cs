using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboards;

/// <summary>
/// Model seznamu dashboard≈Ø v aplikaci.
/// </summary>
public sealed record ExternalDashboardListResponse
{
    /// <summary>
    /// Dashoboard roz≈°√≠ren√Ω pro svoji aplikaci sd√≠len√Ω v≈°emi v aplikaci.
    /// </summary>
    [JsonPropertyName("shared")]
    public List<ExternalDashboardListItemResponse>? Shared { get; init; }

    /// <summary>
    /// Dashboard vytvo≈ôen√Ω u≈æivatelem a nesd√≠len√Ω v aplikaci.
    /// </summary>
    [JsonPropertyName("custom")]
    public List<ExternalDashboardListItemResponse>? Custom { get; init; }
}
