/*
 * Extends the shared sort-dimension change request with the axis that a heat map sort applies to.
 */
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums.External;


namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    public sealed record ExternalDashboardChangeHeatMapSortDimensionPropertiesRequest : ExternalDashboardChangeSortDimensionPropertiesRequest
    {
        /// <summary>
        /// Bound to the JSON key "axis" rather than the property name, and read or written as the
        /// enum member's name.
        /// </summary>
        [JsonPropertyName("axis")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalSortAxis ApplyForAxis { get; init; }
    }
}
