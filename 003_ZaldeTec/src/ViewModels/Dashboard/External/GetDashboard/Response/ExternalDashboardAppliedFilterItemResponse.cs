/*
 * Shapes one applied filter in an external dashboard JSON response, carrying its type, required
 * properties and optional settings.
 */
#region Using Directives

using ZaldeTec.Core.Enums.External;
using System.Text.Json.Serialization;

#endregion

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardAppliedFilterItemResponse
{
    /// <summary>
    /// The enum is written as its member name rather than its number.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalConfigValueType Type { get; init; }

    [JsonPropertyName("properties")]
    public required ExternalDashboardAppliedFilterPropertiesResponse Properties { get; init; }

    /// <summary>
    /// When null, the key is left out of the JSON.
    /// </summary>
    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardAppliedFilterSettingsResponse? Settings { get; init; }
}
