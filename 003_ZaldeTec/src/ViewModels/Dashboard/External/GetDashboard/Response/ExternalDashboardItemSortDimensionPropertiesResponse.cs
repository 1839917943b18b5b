/*
 * Extends dimension properties with a sort type and a type value, so it can be used wherever the
 * sort-properties interface is expected.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public record ExternalDashboardItemSortDimensionPropertiesResponse
    : ExternalDashboardItemDimensionPropertiesResponse, IExternalDashboardItemSortPropertiesResponse
{
    /// <summary>
    /// The sort value goes through a generic converter bound to its enum.
    /// </summary>
    [JsonPropertyName("sort")]
    [JsonConverter(typeof(ExternalDashboardItemUpperCaseEnumResponseConverter<ExternalConfigSortType>))]
    public ExternalConfigSortType SortType { get; init; }

    /// <summary>
    /// JsonStringEnumConverter writes the enum member name instead of its number.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypePropertiesValue Type { get; init; }
}
