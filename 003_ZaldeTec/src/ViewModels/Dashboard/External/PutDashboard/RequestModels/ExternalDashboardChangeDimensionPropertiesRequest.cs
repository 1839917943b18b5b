using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// <para>
/// Class for representing dimension type field changes
/// </para>
///
/// <para>
/// 2025/12/02: Initial Version (2025.4.0)
/// </para>
/// </summary>
public record ExternalDashboardChangeDimensionPropertiesRequest
    : ExternalDashboardChangeFieldPropertiesRequest
{
    /// <summary>
    /// <para>
    /// Id of field
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("id")]
    public required int? Id { get; init; }

    /// <summary>
    /// <para>
    /// Title of field
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("title")]
    public required string? Title { get; init; }

    /// <summary>
    /// <para>
    /// Whether the field is a drill field
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    public bool IsDrillField { get; init; }
}
