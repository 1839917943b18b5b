/*
 * Holds one control's exploration setting. It gives the control key, whether exploration is on and
 * optional settings, and the settings are left out of written JSON when they are null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

/// <summary>
/// A missing "enabled" key leaves IsEnabled false. A missing "settings" key leaves Settings null,
/// and a null Settings is never written.
/// </summary>
public sealed record ExternalDashboardItemExplorationDataResponse
{
    /// <summary>
    /// Ключ контрола.
    /// </summary>
    [JsonPropertyName("dataConfigItemKey")]
    public string DataConfigItemKey { get; init; } = default!;

    /// <summary>
    /// Активно ли исследование.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool IsEnabled { get; init; }

    /// <summary>
    /// Настройки исследования.
    /// </summary>
    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemExplorationSettingsResponse? Settings { get; init; }
}
