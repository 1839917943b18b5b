/*
 * Groups target-related conditional format requests under a graph config property key, which JSON
 * skips.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeConditionalFormatViewModelRequest
{
    [JsonIgnore]
    public string GraphConfigPropertyKey { get; init; } = null!;

    public List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest> TargetRelated { get; init; } = null!;
}
