using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

/// <summary>
/// Conditional formats of one target field. In JSON the field key is the property name and the
/// formats its value (see ExternalAdminDashboardItemCreateTargetFieldConditionalFormatConverter).
/// </summary>
public sealed record ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat
{
    public string FieldKey { get; init; } = null!;

    /// <summary>
    /// Never read from or written to JSON; only code can set it.
    /// </summary>
    [JsonIgnore] public string? ColumnAlias { get; init; }

    public List<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>? DataRelated { get; set; }
}
