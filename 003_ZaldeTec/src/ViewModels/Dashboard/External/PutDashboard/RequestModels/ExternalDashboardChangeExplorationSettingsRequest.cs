using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// <para>
/// Class for representing a changed exploration settings
/// </para>
///
/// <para>
/// 2025/12/02: Initial Version (2025.4.0)
/// </para>
/// </summary>
public sealed record ExternalDashboardChangeExplorationSettingsRequest
{
    /// <summary>
    /// <para>
    /// "width" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required double? Width { get; init; }
}
