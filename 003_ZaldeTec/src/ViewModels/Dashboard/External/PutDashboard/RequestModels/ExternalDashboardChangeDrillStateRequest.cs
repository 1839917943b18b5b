using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// <para>
/// Class for representing drill state changes
/// </para>
///
/// <para>
/// 2025/12/02: Initial Version (2025.4.0)
/// </para>
/// </summary>
public sealed record ExternalDashboardChangeDrillStateRequest
{
    /// <summary>
    /// <para>
    /// "open_columns" property
    /// </para>
    ///
    /// <para>
    /// "[[&lt;fullpath of current chorogram, ...&gt;]]"
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("open_columns")]
    [JsonConverter(typeof(ExternalDashboardChangeOpenColumnsRequestConverter))]
    public required List<List<string>>? VisibleColumns { get; init; }

    /// <summary>
    /// <para>
    /// "open_rows" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("open_rows")]
    public required List<string>? VisibleRowKeys { get; init; }

    /// <summary>
    /// <para>
    /// "max_current_level" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("max_current_level")]
    public required ExternalDashboardChangeDrillLevelRequest? CurrentMaxDrillLevel { get; init; }
}
