/*
 * Holds an applied filter's width settings: Width maps to "width", while OldWidth has no explicit
 * JSON name and is written even when null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardAppliedFilterSettingsResponse
{
  [JsonPropertyName("width")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public double? Width { get; init; } = null;

  public double? OldWidth { get; init; } = null;
}
