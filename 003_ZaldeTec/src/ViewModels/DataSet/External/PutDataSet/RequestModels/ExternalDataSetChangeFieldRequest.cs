/*
 * Describes one field of a data set change request, bound to snake_case JSON names such as
 * data_type and field_type.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

public sealed record ExternalDataSetChangeFieldRequest
{
    /// <summary>
    /// Left out of written JSON when it is 0, the default for int.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("data_type")]
    public ExternalDataSetFieldDataType DataType { get; init; }

    [JsonPropertyName("column")]
    public string? ColumnName { get; init; }

    [JsonPropertyName("alias")]
    public string? ColumnAlias { get; init; }

    [JsonPropertyName("field_type")]
    public ExternalDataSetFieldType FieldType { get; init; }

    /// <summary>
    /// Never serialized or deserialized.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool Nullable { get; init; }
}
