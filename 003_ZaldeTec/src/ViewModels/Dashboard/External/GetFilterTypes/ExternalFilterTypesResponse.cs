/*
 * Groups filter type descriptions into four lists, one per value kind, each serialized under its
 * own lowercase JSON key.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetFilterTypes;

public sealed record ExternalFilterTypesResponse
{
  /// <summary>
  /// JsonPropertyName fixes the key as "string" whatever naming policy the serializer is configured
  /// with.
  /// </summary>
  [JsonPropertyName("string")]
  public List<ExternalFilterTypeResponse> String { get; init; }

  [JsonPropertyName("numeric")]
  public List<ExternalFilterTypeResponse> Numeric { get; init; }

  [JsonPropertyName("datetime")]
  public List<ExternalFilterTypeResponse> Datetime { get; init; }

  [JsonPropertyName("boolean")]
  public List<ExternalFilterTypeResponse> Boolean { get; init; }
}
