using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// External dashboard change related conditional format request.
/// </summary>
public sealed record ExternalDashboardChangeDataRelatedConditionalFormatRequest
{
    /// <summary>
    /// Excluded from JSON in both directions, so it is only ever set in code. Rules and Target have
    /// no JsonPropertyName, so their JSON keys come from the serializer's naming policy.
    /// </summary>
    [JsonIgnore]
    public string? Data { get; init; }

    /// <summary>
    /// Gets conditional format rules.
    /// </summary>
    [JsonConverter(typeof(ExternalDashboardChangeConditionalFormatRuleRequestConverter))]
    public List<ExternalDashboardChangeConditionalFormatRuleRequest>? Rules { get; init; }

    /// <summary>
    /// Gets related config item targets.
    /// </summary>
    [JsonConverter(typeof(ExternalDashboardChangeConditionalFormatTargetsRequestConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalConditionalFormatTargets? Target { get; init; }
}
