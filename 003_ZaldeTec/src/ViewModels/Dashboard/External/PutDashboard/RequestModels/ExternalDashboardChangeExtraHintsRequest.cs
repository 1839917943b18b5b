using System.Text.Json.Serialization;
using Hangfire.Annotations;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// <para>
/// Class for representing Extra hints changes
/// </para>
///
/// <para>
/// 2025/12/02: Initial Version (2025.4.0)
/// </para>
/// </summary>
public sealed record ExternalDashboardChangeExtraHintsRequest
{
    /// <summary>
    /// <para>
    /// "current_keys" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("current_keys")]
    public required List<string> CurrentKeys { get; [UsedImplicitly] init; } = new ();

    /// <summary>
    /// <para>
    /// "flat_data_configs" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("flat_data_configs")]
    public required Dictionary<string, ExternalDashboardChangeTypePropertiesRequest> ExtraHintsValue { get; [UsedImplicitly] init; } = new ();
}
