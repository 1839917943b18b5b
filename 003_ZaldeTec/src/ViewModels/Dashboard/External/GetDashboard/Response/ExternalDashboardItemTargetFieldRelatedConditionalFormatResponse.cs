/*
 * Groups the data-related conditional formats of one target field for the response.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse
{
    /// <summary>
    /// FieldKey and ColumnAlias must be set when the record is built but are never written to JSON.
    /// DataRelated has no name attribute and goes out under its C# name unless a naming policy
    /// applies.
    /// </summary>
    [JsonIgnore]
    public required string FieldKey { get; init; }

    [JsonIgnore]
    public required string ColumnAlias { get; init; }

    public required List<ExternalDashboardItemDataRelatedConditionalFormatResponse> DataRelated { get; init; }
}
