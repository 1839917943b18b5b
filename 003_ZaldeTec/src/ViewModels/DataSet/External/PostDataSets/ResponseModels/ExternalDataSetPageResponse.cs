/*
 * Immutable records that describe, for System.Text.Json, the JSON shape of an external data set
 * page: its fields, its ordered transformations, and the filter and new-column parts used in them.
 * Each record links C# property names to snake_case JSON names, and some properties are left out
 * of the output when they hold default or null values.
 */
using ZaldeTec.Core.Enums.External;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.ResponseModels
{
    public sealed record ExternalDataSetPageFieldResponse
    {
        /// <summary>
        /// Omitted from the JSON when Id is 0, the int default, so unsaved fields carry no id.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Id { get; init; }

        [JsonPropertyName("data_type")] public ExternalDataSetFieldDataType DataType { get; init; }

        [JsonPropertyName("column")] public string ColumnName { get; init; } = null!;

        [JsonPropertyName("alias")] public string ColumnAlias { get; init; } = null!;

        [JsonPropertyName("field_type")] public ExternalDataSetFieldType FieldType { get; init; }

        /// <summary>
        /// Ignored in both directions, so Nullable is never written and never filled from JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public bool Nullable { get; init; }
    }

    public sealed record ExternalDataSetPageTransformationResponse
    {
        /// <summary>
        /// No ignore condition is set, so a null type is written as an explicit JSON null.
        /// </summary>
        [JsonPropertyName("transform_type")]
        public ExternalDataSetTransformationType? TransformationType { get; init; }

        [JsonPropertyName("sort_order")] public int SortOrder { get; init; }

        [JsonPropertyName("has_error")] public bool HasError { get; init; }

        [JsonPropertyName("transformation")]
        public ExternalDataSetPageTransformParametersResponse TransformationParams { get; init; } = null!;
    }

    public sealed record ExternalDataSetPageTransformFilterResponse
    {
        /// <summary>
        /// Left out of the JSON whenever no alias was set.
        /// </summary>
        [JsonPropertyName("column_alias")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ColumnAlias { get; init; } = null!;

        [Required]
        [JsonPropertyName("column_name")]
        public string ColumnName { get; init; } = null!;

        [Required]
        [JsonPropertyName("filter_type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalFilterType FilterType { get; init; }

        [JsonPropertyName("values")] public List<string> Values { get; init; } = null!;

        /// <summary>
        /// A null join is written as JSON null, and a set join is written as its member name.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonPropertyName("join")]
        public ExternalJoinType? Join { get; init; }

        [JsonPropertyName("column_type")] public int ColumnType { get; init; }
    }

    public sealed record ExternalDataSetPageTransformNewColumnResponse
    {
        [JsonPropertyName("new_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NewName { get; init; } = null!;

        [JsonPropertyName("column_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ColumnName { get; init; } = null!;

        [JsonPropertyName("func")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public ExternalFunctionType AggregateFunction { get; init; }
    }
}
