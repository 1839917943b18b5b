using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// External dashboard change data filter properties request.
/// </summary>
public sealed record ExternalDashboardChangeDataFilterPropertiesRequest
{
    /// <summary>
    /// Gets filter category.
    /// </summary>
    [JsonPropertyName("filterCategory")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalFilterCategory? FilterCategory { get; init; }

    /// <summary>
    /// Gets filter type.
    /// </summary>
    [JsonPropertyName("filter_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalFilterType? FilterType { get; init; }

    /// <summary>
    /// Gets data filter property values.
    /// </summary>
    [JsonPropertyName("values")]
    [JsonConverter(typeof(ExternalDashboardChangeFilterValuesRequestConverter))]
    public List<string>? Values { get; init; }

    /// <summary>
    /// Gets join type.
    /// </summary>
    [JsonPropertyName("join")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalJoinType? Join { get; init; }

    /// <summary>
    /// Gets data filter property ID.
    /// </summary>
    [JsonPropertyName("id")]
    public int? Id { get; init; }

    /// <summary>
    /// Gets data filter property title.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; }
}
