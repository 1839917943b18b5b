/*
 * Same shape as the sort dimension record, but built on the measure formula properties request, so
 * sort and type come with formula fields.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public record ExternalDashboardChangeSortMeasureFormulaPropertiesRequest
    : ExternalDashboardChangeMeasureFormulaPropertiesRequest,
        IExternalDashboardChangeSortPropertiesRequest
{
    /// <summary>
    /// Required, so a body without "sort" fails deserialization; the value goes through the custom
    /// enum converter.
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
