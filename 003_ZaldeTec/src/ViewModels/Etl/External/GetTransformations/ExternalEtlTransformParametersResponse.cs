/*
 * Holds the JSON shape returned for one ETL transformation's parameters. A single flat record
 * serves every transformation type, and every property is skipped on output when null. Each
 * response therefore carries only the keys its type filled in. Keys are snake_case names given
 * explicitly, and several keys are shared by types that reuse the same property for different
 * meanings.
 */
using ZaldeTec.Database.Models.Enums;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.Etl.External.GetTransformations;

/// <summary>
/// The properties are init-only, so a response is fully built in one object initializer and not
/// changed afterwards.
/// </summary>
public sealed record ExternalEtlTransformParametersResponse
{
    [JsonPropertyName("column_names")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] ColumnNames { get; init; }

    [JsonPropertyName("column_aliases")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] ColumnAliases { get; init; }

    [JsonPropertyName("column_name")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ColumnName { get; init; }
    
    [JsonPropertyName("new_name")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NewName { get; init; }

    [JsonPropertyName("old_name")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OldName { get; init; }

    [JsonPropertyName("new_type")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDataSetFieldDataType? NewType { get; init; }
    
    [JsonPropertyName("culture")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Culture { get; init; }
    
    [JsonPropertyName("pattern")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Pattern { get; init; }

    /// <summary>
    /// Sort type is written through its own nullable enum converter instead of the general string
    /// enum converter used by the other enum properties.
    /// </summary>
    [JsonPropertyName("sort_type")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(UppercaseStringNullableEnumConverter<ExternalConfigSortType?>))]
    public ExternalConfigSortType? SortType { get; init; }
    
    [JsonPropertyName("filters")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<List<ExternalEtlTransformFilterResponse>> Filters { get; init; }
    
    /// <summary>
    /// "mode" is filled by both Replace and SplitColumn. A client has to know the transformation
    /// type to read it.
    /// </summary>
    [JsonPropertyName("mode")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTransformationMode? TransformationMode { get; init; }
    
    [JsonPropertyName("direction")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTransformationDirection? TransformationDirection { get; init; }
    
    /// <summary>
    /// Replace fills "replace_from" and "replace_to". Pad also fills "replace_to" with its padding
    /// value.
    /// </summary>
    [JsonPropertyName("replace_from")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OldValue { get; init; }
    
    [JsonPropertyName("replace_to")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NewValue { get; init; }
    
    /// <summary>
    /// Nullable so that absence can be told apart from zero. A count of 0 is still written, because
    /// only null is skipped.
    /// </summary>
    [JsonPropertyName("count")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Count { get; init; }
    
    /// <summary>
    /// The mapper never sets start or end, so these keys do not appear in its output.
    /// </summary>
    [JsonPropertyName("start")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartIndex { get; init; }
    
    [JsonPropertyName("end")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndIndex { get; init; }
    
    [JsonPropertyName("delimiter")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Delimiter { get; init; }
    
    [JsonPropertyName("formula")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Formula { get; init; }
    
    [JsonPropertyName("order_by")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OrderBy { get; init; }
    
    [JsonPropertyName("new_columns")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalEtlTransformNewColumnResponse> NewColumns { get; init; }
    
    [JsonPropertyName("column_alias")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ColumnAlias { get; init; }
    
    /// <summary>
    /// For the 2DataSource types this value is either a stored batch position or a transformation
    /// id, depending on how the mapper resolved it.
    /// </summary>
    [JsonPropertyName("target_dataset_id")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetDataSetId { get; init; }
    
    [JsonPropertyName("target_dataset_name")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TargetDataSetName { get; init; }
    
    [JsonPropertyName("target_dataset_column_id")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetDataColumnSetId { get; init; }
    
    [JsonPropertyName("target_dataset_column_name")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TargetDataColumnName { get; init; }
    
    [JsonPropertyName("target_dataset_column_alias")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TargetDataColumnAlias { get; init; }

    /// <summary>
    /// JsonStringEnumConverter writes the enum member name as a string instead of its number.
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
