using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// External dashboard change data top properties request.
/// </summary>
public sealed record ExternalDashboardChangeDataTopPropertiesRequest
{
    /// <summary>
    /// Has no JsonPropertyName, so its JSON key comes from its own name under the serializer's
    /// naming policy; "id" maps to Id below, not to this property. Unlike Id, it has no ignore
    /// condition, so a null value is still written. Renaming this property changes the JSON key it
    /// reads and writes.
    /// </summary>
    public int? DashboardItemFieldId { get; init; }

    /// <summary>
    /// Gets internal dashboard field ID.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Id { get; init; }

    /// <summary>
    /// Gets data column formula.
    /// </summary>
    [JsonPropertyName("formula")]
    public string Formula { get; init; } = null!;

    /// <summary>
    /// Gets a value indicating whether the data column formula is an SQL query.
    /// </summary>
    [JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; init; }

    /// <summary>
    /// Gets data column title.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = null!;

    /// <summary>
    /// Gets data column type.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypePropertiesValue Type { get; init; }

    /// <summary>
    /// Gets data column sort property.
    /// </summary>
    [JsonPropertyName("sort")]
    [JsonConverter(typeof(ExternalDashboardChangeUpperCaseEnumRequestConverter<ExternalConfigSortType>))]
    public ExternalConfigSortType SortType { get; init; }

    /// <summary>
    /// Gets a value indicating whether rows part of other groups should be merged.
    /// </summary>
    [JsonPropertyName("merge_other")]
    public bool MergeOther { get; init; }

    /// <summary>
    /// Gets merged data rows title/alias.
    /// </summary>
    [JsonPropertyName("other_alias")]
    public string? OtherAlias { get; init; }

    /// <summary>
    /// Gets data rows limit (e.g. 5, 10, 20 names).
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; init; }
}
