/*
 * Describes one data set column for JSON output, using snake_case keys and external enum types for
 * its data type and field type.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSet;

public sealed record ExternalDataSetFieldResponse
{
  /// <summary>
  /// Id must be set in every initializer, but an Id of 0, the int default, is left out of the JSON
  /// on write.
  /// </summary>
  [JsonPropertyName("id")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public required int Id { get; init; }

  [JsonPropertyName("data_type")]
  public required ExternalDataSetFieldDataType DataType { get; init; }

  [JsonPropertyName("column")]
  public required string ColumnName { get; init; }

  [JsonPropertyName("alias")]
  public required string ColumnAlias { get; init; }

  [JsonPropertyName("field_type")]
  public required ExternalDataSetFieldType FieldType { get; init; }
}
