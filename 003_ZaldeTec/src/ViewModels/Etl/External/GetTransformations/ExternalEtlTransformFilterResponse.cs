/*
 * Describes the JSON form of one filter condition in an external transformation response. Property
 * names are snake_case, and enum values are written as their names through
 * JsonStringEnumConverter.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Etl.External.GetTransformations;

public sealed record ExternalEtlTransformFilterResponse
{
    /// <summary>
    /// This is the only property in this record that is left out of the output when it is null.
    /// </summary>
    [JsonPropertyName("column_alias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColumnAlias { get; init; }

    [Required]
    [JsonPropertyName("column_name")]
    public string? ColumnName { get; init; }

    [Required]
    [JsonPropertyName("filter_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalFilterType FilterType { get; init; }

    [JsonPropertyName("values")]
    public List<string>? Values { get; init; }

    [JsonPropertyName("join")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalJoinType? Join { get; init; }

    /// <summary>
    /// A plain int with no ignore rule, so it is always written, and written as 0 when it was never
    /// set.
    /// </summary>
    [JsonPropertyName("column_type")]
    public int ColumnType { get; init; }
}
