/*
 * Describes one data-set field as a JSON response record; field_id, field_type and data_type get
 * explicit snake_case names, while Column and Alias follow the serializer's own naming.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.Application.GetApplicationData;

public sealed record ApplicationDataSetFieldResponse {
    [JsonPropertyName("field_id")]
    public int FieldId { get; init; }

    [JsonPropertyName("field_type")]
    public DataSetFieldType FieldType { get; init; }

    public string? Column { get; init; }

    public string? Alias { get; init; }

    [JsonPropertyName("data_type")]
    public DataSetFieldDataType DataType { get; init; }
}
