/*
 * Positional record for one filter type, serialized with the lowercase JSON keys name, title and
 * input.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetFilterTypes;

public sealed record ExternalFilterTypeResponse(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("title")] string Title,
  [property: JsonPropertyName("input")] string Input
);
