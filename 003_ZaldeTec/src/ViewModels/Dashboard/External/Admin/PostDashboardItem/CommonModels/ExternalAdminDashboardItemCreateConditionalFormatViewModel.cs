/*
 * Pairs a graph config key, kept out of JSON, with conditional formats grouped by target field.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateConditionalFormatViewModel {

    [JsonIgnore]
    public required string GraphConfigPropertyKey { get; init; }

    public required List<ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat> TargetRelated { get; init; }

}
