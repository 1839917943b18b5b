/*
 * Immutable record describing one table field, bound to snake_case JSON keys such as field_id and
 * data_type.
 */
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.Model;

public sealed record ApplicationModelTableField
{
    /// <summary>
    /// Filled from the JSON key field_id, so renaming the property keeps that binding.
    /// </summary>
    [JsonPropertyName("field_id")]
    public int FiledId { get; init; }

    [JsonPropertyName("field_type")]
    public DataSetFieldType FieldType
    {
        get;
        init => field = value;
    }

    [JsonPropertyName("column")]
    public string ColumnName
    {
        get;
        init => field = value;
    }

    [JsonPropertyName("alias")]
    public string ColumnAlias
    {
        get;
        init => field = value;
    }

    [JsonPropertyName("data_type")]
    public DataSetFieldDataType DataType { get; init; }
}
