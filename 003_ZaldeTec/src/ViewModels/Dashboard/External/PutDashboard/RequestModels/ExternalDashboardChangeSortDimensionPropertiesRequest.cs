/*
 * Adds a required sort value and type to the dimension properties request; the sort properties
 * interface lets it fill the Properties of ExternalDashboardChangeSortRequest.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public record ExternalDashboardChangeSortDimensionPropertiesRequest
    : ExternalDashboardChangeDimensionPropertiesRequest,
        IExternalDashboardChangeSortPropertiesRequest
{
    /// <summary>
    /// Parsed by a custom generic converter, not by the JsonStringEnumConverter that reads "type".
    /// </summary>
    [JsonPropertyName("sort")]
    [JsonConverter(
        typeof(ExternalDashboardChangeUpperCaseEnumRequestConverter<ExternalConfigSortType>)
    )]
    public required ExternalConfigSortType SortType { get; init; }

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }
}
