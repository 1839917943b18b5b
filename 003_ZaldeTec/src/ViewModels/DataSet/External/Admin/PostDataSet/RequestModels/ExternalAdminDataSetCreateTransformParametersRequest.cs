using ZaldeTec.Database.Models.Enums;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;
/// <summary>
/// One flat record serves every step kind, and which settings apply depends on the step. The JSON
/// keys come from JsonPropertyName, not the property names, so OldValue is written as "replaceFrom"
/// and TargetDataColumnSetId as "targetDatasetColumnId". Renaming a property leaves the wire format
/// unchanged, but editing a key changes it. Every setting is skipped on write only when null. A
/// rename step with just oldName and newName set serializes to those two keys, while a zero Count
/// or an empty list is still written.
/// </summary>
public sealed record ExternalAdminDataSetCreateTransformParametersRequest
{
    /// <summary>
    /// Used in drop column function
    /// </summary>
    [JsonPropertyName("columnNames")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] ColumnNames { get; init; }
    /// <summary>
    /// Used in group by function
    /// </summary>
    [JsonPropertyName("columnAliases")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] ColumnAliases { get; init; }
    /// <summary>
    /// Declared without ?, unlike most settings here, yet still left out of the output when null,
    /// because the ignore condition checks the runtime value rather than the declared nullability.
    /// </summary>
    [JsonPropertyName("columnName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ColumnName { get; init; }
    /// <summary>
    /// Read as null when the key is absent from the request. An empty string is not null, so it is
    /// still written back out.
    /// </summary>
    [JsonPropertyName("newName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewName { get; init; }
    /// <summary>
    /// Replaces "createColumnName" and "createColumnAlias". It is used in rename column function
    /// </summary>
    [JsonPropertyName("oldName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OldName { get; init; }
    /// <summary>
    /// Used in change column function
    /// </summary>
    [JsonPropertyName("newType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDataSetFieldDataType? NewType { get; init; }
    /// <summary>
    /// Used in sort function.
    /// </summary>
    [JsonPropertyName("sortType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalConfigSortType? SortType { get; init; }
    /// <summary>
    /// Used in filtered table function
    /// </summary>
    [JsonPropertyName("filters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<List<ExternalAdminDataSetCreateTransformFilterRequest>>? Filters { get; init; }
    /// <summary>
    /// Used in replace function. It is used in substr function, when Direction = From
    /// </summary>
    [JsonPropertyName("mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTransformationMode? TransformationMode { get; init; }
    /// <summary>
    /// Used in substr function
    /// </summary>
    [JsonPropertyName("direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTransformationDirection? TransformationDirection { get; init; }
    /// <summary>
    /// Used in replace function
    /// </summary>
    [JsonPropertyName("replaceFrom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OldValue { get; init; }
    /// <summary>
    /// Used in replace function
    /// </summary>
    [JsonPropertyName("replaceTo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewValue { get; init; }
    /// <summary>
    /// Used in substr function, when Direction = From
    /// </summary>
    [JsonPropertyName("count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Count { get; init; }
    /// <summary>
    /// Used in substr function
    /// </summary>
    [JsonPropertyName("start")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartIndex { get; init; }
    /// <summary>
    /// Used in substr function, when Direction = Range
    /// </summary>
    [JsonPropertyName("end")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndIndex { get; init; }
    /// <summary>
    /// Used in split function
    /// </summary>
    [JsonPropertyName("delimiter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Delimiter { get; init; }
    /// <summary>
    /// Used in formula function
    /// </summary>
    [JsonPropertyName("formula")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Formula { get; init; }
    /// <summary>
    /// Used in sort and group by function
    /// </summary>
    [JsonPropertyName("orderBy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderBy { get; init; }
    /// <summary>
    /// Used in split function
    /// </summary>
    [JsonPropertyName("newColumns")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDataSetCreateTransformNewColumnRequest>? NewColumns { get; init; }
    /// <summary>
    /// Used in group by function
    /// </summary>
    [JsonPropertyName("columnAlias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColumnAlias { get; init; }
    /// <summary>
    /// Used in combine transformation. Can be null. We set two parameters.
    /// If TargetDatasetId is null then use TargetDatasetName.
    /// </summary>
    [JsonPropertyName("targetDatasetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetDataSetId { get; init; }
    /// <summary>
    /// Used in combine transformation. Can be null. We set two parameters.
    /// If TargetDatasetId is null then use TargetDatasetName.
    /// </summary>
    [JsonPropertyName("targetDatasetName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetDataSetName { get; init; }
    /// <summary>
    /// Used in combine transformation. Can be null. We set two parameters.
    /// If TargetDatasetColumnId is null then use TargetDatasetColumnName.
    /// </summary>
    [JsonPropertyName("targetDatasetColumnId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TargetDataColumnSetId { get; init; }
    /// <summary>
    /// Used in combine transformation. Can be null. We set two parameters.
    /// If TargetDatasetColumnId is null then use TargetDatasetColumnName.
    /// </summary>
    [JsonPropertyName("targetDatasetColumnName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetDataColumnName { get; init; }
    /// <summary>
    /// Used in combine transformation.
    /// </summary>
    [JsonPropertyName("targetDatasetColumnAlias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetDataColumnAlias { get; init; }
    /// <summary>
    /// Used in combine transformation
    /// </summary>
    [JsonPropertyName("joinType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDataSetJoinType? JoinType { get; init; }
    /// <summary>
    /// The converter writes the enum member name rather than its number, and with no naming policy
    /// the name keeps its C# casing. On reading it accepts either the name or an integer.
    /// </summary>
    [JsonPropertyName("unionType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalUnionType? UnionType { get; init; }

    /// <summary>
    /// This follows the same converter rule as UnionType. A value that matches no member name is
    /// written as its number.
    /// </summary>
    [JsonPropertyName("unionMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalUnionMode? UnionMode { get; init; }
}
