/*
 * Groups data-related conditional formats for one target field; only DataRelated travels through
 * JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest
{
    /// <summary>
    /// Ignored by JSON, so the code building this record must set both keys.
    /// </summary>
    [JsonIgnore]
    public required string FieldKey { get; init; }

    [JsonIgnore]
    public required string ColumnAlias { get; init; }

    public required List<ExternalDashboardChangeDataRelatedConditionalFormatRequest> DataRelated {
        get;
        init;
    }
}
