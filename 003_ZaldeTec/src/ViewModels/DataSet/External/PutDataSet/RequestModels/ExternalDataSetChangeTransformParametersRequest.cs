/*
 * Holds the parameters of one data set transform step as a JSON request body. All properties are
 * nullable and carry WhenWritingNull, so a serialized payload holds only the keys that a given
 * transform sets. JsonPropertyName fixes the snake_case wire keys apart from the C# names. Some
 * enums get a string converter on the property, so they go out as names rather than numbers.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels
{
    /// <summary>
    /// Init-only properties make an instance fixed once built, and record equality compares every
    /// property.
    /// </summary>
    public sealed record ExternalDataSetChangeTransformParametersRequest
    {
        /// <summary>
        /// A null array is left out of the output, but an empty array is still written as [].
        /// </summary>
        [JsonPropertyName("column_names")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[]? ColumnNames { get; init; }
        [JsonPropertyName("column_aliases")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[]? ColumnAliases { get; init; }
        [JsonPropertyName("column_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ColumnName { get; init; }
        [JsonPropertyName("new_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? NewName { get; init; }
        [JsonPropertyName("old_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? OldName { get; init; }
        /// <summary>
        /// This enum has no converter on the property, so its JSON form comes from the serializer
        /// options or from the enum type itself.
        /// </summary>
        [JsonPropertyName("new_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDataSetFieldDataType? NewType { get; init; }
        [JsonPropertyName("culture")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Culture { get; init; }
        [JsonPropertyName("pattern")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Pattern { get; init; }
        /// <summary>
        /// This uses a different converter from the mode and direction enums below, so its text
        /// form can differ from theirs. Changing either converter changes what goes on the wire.
        /// </summary>
        [JsonPropertyName("sort_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(UppercaseStringNullableEnumConverter<ExternalConfigSortType?>))]
        public ExternalConfigSortType? SortType { get; init; }
        /// <summary>
        /// A list of lists: for example [[{…},{…}],[{…}]] gives two groups, the first with two
        /// filters and the second with one. Null omits the key, and an empty outer list is written
        /// as [].
        /// </summary>
        [JsonPropertyName("filters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<List<ExternalDataSetChangeTransformFilterRequest>>? Filters { get; init; }
        /// <summary>
        /// JsonStringEnumConverter writes the member name, so renaming an enum member changes the
        /// payload.
        /// </summary>
        [JsonPropertyName("mode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalTransformationMode? TransformationMode { get; init; }
        [JsonPropertyName("direction")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalTransformationDirection? TransformationDirection { get; init; }
        /// <summary>
        /// The C# name differs from the wire key, so renaming this property leaves "replace_from"
        /// unchanged. Only the attribute sets the key.
        /// </summary>
        [JsonPropertyName("replace_from")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? OldValue { get; init; }
        [JsonPropertyName("replace_to")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? NewValue { get; init; }
        /// <summary>
        /// For these nullable ints only null drops the key, so 0 is still sent as 0.
        /// </summary>
        [JsonPropertyName("count")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Count { get; init; }
        /// <summary>
        /// Serialized as "start" and "end" rather than the property names.
        /// </summary>
        [JsonPropertyName("start")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? StartIndex { get; init; }
        [JsonPropertyName("end")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? EndIndex { get; init; }
        [JsonPropertyName("delimiter")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Delimiter { get; init; }
        [JsonPropertyName("formula")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Formula { get; init; }
        [JsonPropertyName("order_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? OrderBy { get; init; }
        [JsonPropertyName("new_columns")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ExternalDataSetChangeTransformNewColumnRequest>? NewColumns { get; init; }
        [JsonPropertyName("column_alias")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ColumnAlias { get; init; }
        /// <summary>
        /// The target fields below are all independent nullables, so the type itself does not
        /// require any of them to be set together.
        /// </summary>
        [JsonPropertyName("target_dataset_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TargetDataSetId { get; init; }
        [JsonPropertyName("target_dataset_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TargetDataSetName { get; init; }
        /// <summary>
        /// Wire key "target_dataset_column_id" is bound to this property as named,
        /// TargetDataColumnSetId.
        /// </summary>
        [JsonPropertyName("target_dataset_column_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TargetDataColumnSetId { get; init; }
        [JsonPropertyName("target_dataset_column_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TargetDataColumnName { get; init; }
        [JsonPropertyName("target_dataset_column_alias")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TargetDataColumnAlias { get; init; }
        /// <summary>
        /// The order of the converter and ignore attributes does not matter. Null omits the key,
        /// and a set value is written as its enum name.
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
}
