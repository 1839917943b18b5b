/*
 * Describes the parameters of one data set page transformation as written to JSON with
 * System.Text.Json. Every property is init-only and has a snake_case JSON name plus
 * WhenWritingNull, so serialized output holds only the keys given non-null values. One record
 * shape can thus carry whichever subset of parameters a caller fills. Filter items and new-column
 * items are nested in their own response types.
 */
using ZaldeTec.Database.Models.Enums;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.ResponseModels;

/// <summary>
/// Sealed record, so values are fixed once the object initializer ends. Record equality compares
/// every property, but the arrays and lists compare by reference, not by contents.
/// </summary>
public sealed record ExternalDataSetPageTransformParametersResponse
{
    [JsonPropertyName("column_names")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] ColumnNames { get; init; }

    [JsonPropertyName("column_aliases")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] ColumnAliases { get; init; }

    [JsonPropertyName("column_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ColumnName { get; init; }

    [JsonPropertyName("new_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NewName { get; init; }

    [JsonPropertyName("old_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OldName { get; init; }

    /// <summary>
    /// No converter is attached here. Unless the serializer options register one, this enum is
    /// written as its underlying number, unlike the string-converted enums further down.
    /// </summary>
    [JsonPropertyName("new_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDataSetFieldDataType? NewType { get; init; }

    [JsonPropertyName("culture")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Culture { get; init; }

    [JsonPropertyName("pattern")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Pattern { get; init; }

    /// <summary>
    /// Uses a project converter instead of the JsonStringEnumConverter the other enum properties
    /// use, so this value's text format comes from that converter.
    /// </summary>
    [JsonPropertyName("sort_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(UppercaseStringNullableEnumConverter<ExternalConfigSortType?>))]
    public ExternalConfigSortType? SortType { get; init; }

    /// <summary>
    /// A list of lists, serialized as nested JSON arrays: for example, two inner lists with two and
    /// one filters become [[f1,f2],[f3]].
    /// </summary>
    [JsonPropertyName("filters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<List<ExternalDataSetPageTransformFilterResponse>> Filters { get; init; }

    [JsonPropertyName("mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTransformationMode? TransformationMode { get; init; }

    [JsonPropertyName("direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTransformationDirection? TransformationDirection { get; init; }

    /// <summary>
    /// The JSON key differs from the property name: OldValue is written as replace_from and
    /// NewValue as replace_to. Renaming either property leaves the payload unchanged.
    /// </summary>
    [JsonPropertyName("replace_from")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OldValue { get; init; }

    [JsonPropertyName("replace_to")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NewValue { get; init; }

    /// <summary>
    /// The numeric parameters are nullable so an unset value is left out. A plain int would always
    /// be written, as 0 when unassigned.
    /// </summary>
    [JsonPropertyName("count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Count { get; init; }

    /// <summary>
    /// StartIndex and EndIndex below appear in JSON only as start and end.
    /// </summary>
    [JsonPropertyName("start")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartIndex { get; init; }

    [JsonPropertyName("end")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndIndex { get; init; }

    [JsonPropertyName("delimiter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Delimiter { get; init; }

    [JsonPropertyName("formula")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Formula { get; init; }

    [JsonPropertyName("order_by")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OrderBy { get; init; }

    [JsonPropertyName("new_columns")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalDataSetPageTransformNewColumnResponse> NewColumns { get; init; }

    [JsonPropertyName("column_alias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ColumnAlias { get; init; }

    [JsonPropertyName("target_dataset_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetDataSetId { get; init; }

    [JsonPropertyName("target_dataset_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TargetDataSetName { get; init; }

    /// <summary>
    /// The property name reads TargetDataColumnSetId, but the key written is
    /// target_dataset_column_id.
    /// </summary>
    [JsonPropertyName("target_dataset_column_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetDataColumnSetId { get; init; }

    [JsonPropertyName("target_dataset_column_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TargetDataColumnName { get; init; }

    [JsonPropertyName("target_dataset_column_alias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TargetDataColumnAlias { get; init; }

    /// <summary>
    /// Attribute order has no effect, so the converter may precede JsonIgnore here. These three
    /// enums are written as their member names.
    /// </summary>
    [JsonPropertyName("join_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDataSetJoinType? JoinType { get; init; }

    [JsonPropertyName("union_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalUnionType? UnionType { get; init; }

    [JsonPropertyName("union_mode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalUnionMode? UnionMode { get; init; }
}
