using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models
{
    /// <summary>
    /// Represents parameters for data columns within a dashboard that are used for transformations and configurations.
    /// </summary>
    public sealed record TransformParameters
    {
        /// <summary>
        /// Gets or sets the column names.
        /// </summary>
        [JsonPropertyName("column_names")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[] ColumnNames { get; set; }

        /// <summary>
        /// Gets or sets the column aliases.
        /// </summary>
        [JsonPropertyName("column_aliases")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[] ColumnAliases { get; set; }

        /// <summary>
        /// Gets or sets the column name.
        /// </summary>
        [JsonPropertyName("column_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the new name.
        /// </summary>
        [JsonPropertyName("new_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NewName { get; set; }

        /// <summary>
        /// Gets or sets the old name.
        /// </summary>
        [JsonPropertyName("old_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string OldName { get; set; }

        /// <summary>
        /// Gets or sets the new type.
        /// </summary>
        [JsonPropertyName("new_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DataSetFieldDataType? NewType { get; set; }

        /// <summary>
        /// Gets or sets the culture.
        /// </summary>
        [JsonPropertyName("culture")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Culture { get; set; }

        /// <summary>
        /// Gets or sets the pattern.
        /// </summary>
        [JsonPropertyName("pattern")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Pattern { get; set; }

        /// <summary>
        /// Gets or sets the sort type.
        /// </summary>
        [JsonPropertyName("sort_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(UppercaseStringNullableEnumConverter<ConfigSortType?>))]
        public ConfigSortType? SortType { get; set; }

        /// <summary>
        /// Gets or sets the filters.
        /// </summary>
        [JsonPropertyName("filters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<List<TransformFilter>> Filters { get; set; }

        /// <summary>
        /// Gets or sets the transformation mode.
        /// </summary>
        [JsonPropertyName("mode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TransformationMode? TransformationMode { get; set; }

        /// <summary>
        /// Gets or sets the transformation direction.
        /// </summary>
        [JsonPropertyName("direction")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TransformationDirection? TransformationDirection { get; set; }

        /// <summary>
        /// Gets or sets the old value.
        /// </summary>
        [JsonPropertyName("replace_from")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string OldValue { get; set; }

        /// <summary>
        /// Gets or sets the new value.
        /// </summary>
        [JsonPropertyName("replace_to")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NewValue { get; set; }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        [JsonPropertyName("count")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Count { get; set; }

        /// <summary>
        /// Gets or sets the start index.
        /// </summary>
        [JsonPropertyName("start")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? StartIndex { get; set; }

        /// <summary>
        /// Gets or sets the end index.
        /// </summary>
        [JsonPropertyName("end")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? EndIndex { get; set; }

        /// <summary>
        /// Gets or sets the delimiter.
        /// </summary>
        [JsonPropertyName("delimiter")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Delimiter { get; set; }

        /// <summary>
        /// Gets or sets the formula.
        /// </summary>
        [JsonPropertyName("formula")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Formula { get; set; }

        /// <summary>
        /// Gets or sets the order by expression.
        /// </summary>
        [JsonPropertyName("order_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string OrderBy { get; set; }

        /// <summary>
        /// Gets or sets the new columns.
        /// </summary>
        [JsonPropertyName("new_columns")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<TransformNewColumns> NewColumns { get; set; }

        /// <summary>
        /// Gets or sets the column alias.
        /// </summary>
        [JsonPropertyName("column_alias")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ColumnAlias { get; set; }

        /// <summary>
        /// Gets or sets the target data set id.
        /// </summary>
        [JsonPropertyName("target_dataset_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TargetDataSetId { get; set; }

        /// <summary>
        /// Gets or sets the target data set name.
        /// </summary>
        [JsonPropertyName("target_dataset_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TargetDataSetName { get; set; }

        /// <summary>
        /// Gets or sets the target data column id.
        /// </summary>
        [JsonPropertyName("target_dataset_column_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TargetDataColumnSetId { get; set; }

        /// <summary>
        /// Gets or sets the target data column name.
        /// </summary>
        [JsonPropertyName("target_dataset_column_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TargetDataColumnName { get; set; }

        /// <summary>
        /// Gets or sets the target data column alias.
        /// </summary>
        [JsonPropertyName("target_dataset_column_alias")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TargetDataColumnAlias { get; set; }

        /// <summary>
        /// Gets or sets the join type.
        /// </summary>
        [JsonPropertyName("join_type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DataSetJoinType? JoinType { get; set; }

        /// <summary>
        /// Gets or sets the union type.
        /// </summary>
        [JsonPropertyName("union_type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public UnionType? UnionType { get; set; }

        /// <summary>
        /// Gets or sets the union mode.
        /// </summary>
        [JsonPropertyName("union_mode")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public UnionMode? UnionMode { get; set; }
    }
}
