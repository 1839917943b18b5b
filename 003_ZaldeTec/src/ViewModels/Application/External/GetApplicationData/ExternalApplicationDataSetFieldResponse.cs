/*
 * The external view of one data-set field, with id, field type and data type under explicit
 * snake_case JSON names.
 */
using ZaldeTec.Core.Enums.External;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.External.GetApplicationData;

public sealed record ExternalApplicationDataSetFieldResponse
{
    [JsonPropertyName("field_id")]
    public int FieldId { get; init; }
    [JsonPropertyName("field_type")]
    public ExternalDataSetFieldType FieldType { get; init; }
    public string? Column { get; init; }
    /// <summary>
    /// null! avoids a compiler warning only; Alias can still be null if unset.
    /// </summary>
    public string Alias { get; init; } = null!;
    [JsonPropertyName("data_type")]
    public ExternalDataSetFieldDataType DataType { get; init; }
}
