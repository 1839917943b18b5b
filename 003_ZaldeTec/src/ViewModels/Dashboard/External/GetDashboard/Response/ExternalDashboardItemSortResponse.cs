/*
 * Pairs a sort entry's type with its properties. The properties are typed as an interface, so
 * their JSON goes through a dedicated converter instead of default serialization.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemSortResponse
{
    /// <summary>
    /// This property is not required, so when the JSON omits "type" it keeps the enum's default
    /// value.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypeDataConfigItemValue Type { get; init; }

    [JsonPropertyName("properties")]
    [JsonConverter(typeof(ExternalDashboardItemSortPropertiesResponseConverter))]
    public required IExternalDashboardItemSortPropertiesResponse Properties { get; init; }
}
