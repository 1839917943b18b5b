/*
 * Describes one graph type for the external API, with enums written by member name and optional
 * license fields omitted when unset.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetGraphTypes;

public sealed record ExternalGraphTypeResponse
{
  public int Id { get; init; }
  public int SortOrder { get; init; }
  /// <summary>
  /// JsonStringEnumConverter writes the enum member's name instead of its integer value.
  /// </summary>
  [JsonConverter(typeof(JsonStringEnumConverter))]
  public ExternalGraphType Type { get; init; }
  public string Title { get; init; }
  /// <summary>
  /// Only this property gets an explicit snake_case key; the other properties follow the
  /// serializer's naming options.
  /// </summary>
  [JsonPropertyName("data_config_schema")]
  public List<ExternalGraphTypeDataConfigResponse> DataConfigSchema { get; init; }
  /// <summary>
  /// Because of WhenWritingDefault, a LicenseAction equal to the enum's zero value is left out of
  /// the output.
  /// </summary>
  [JsonConverter(typeof(JsonStringEnumConverter))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public ExternalLicenseAction LicenseAction { get; init; }
  /// <summary>
  /// This string and the two below are dropped from the JSON when they are null.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string LicenseMessage { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string BlockMessage { get; init; }
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string LicenseLink { get; init; }
}
