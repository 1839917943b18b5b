/*
 * Record grouping target-field conditional format entries under a graph config property key that
 * never appears in JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemConditionalFormatViewModelResponse
{
    [JsonIgnore]
    public string GraphConfigPropertyKey { get; init; }

    public List<ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse> TargetRelated { get; init; }
}
