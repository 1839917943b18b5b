using ZaldeTec.Core.Enums.External;
using System.Text.Json.Serialization;
using Hangfire.Annotations;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// <para>
/// Class for representing a changed exploration data configuration
/// </para>
///
/// <para>
/// 2025/12/02: Initial Version (2025.4.0)
/// </para>
/// </summary>
public sealed record ExternalDashboardChangeExplorationConfigRequest
{
    /// <summary>
    /// <para>
    /// "type" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalGraphDataConfigSchemaType Type { get; [UsedImplicitly] init; }

    /// <summary>
    /// <para>
    /// "data" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("data")]
    public required List<ExternalDashboardChangeExplorationDataRequest>? Data { get; [UsedImplicitly] init; }
}
