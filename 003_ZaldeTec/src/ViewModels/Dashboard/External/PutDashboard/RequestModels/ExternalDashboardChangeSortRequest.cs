/*
 * Wraps the sort properties of one data config item: a type name plus a body whose concrete record
 * is chosen by a custom converter.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeSortRequest
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypeDataConfigItemValue Type { get; init; }

    /// <summary>
    /// System.Text.Json cannot create an interface itself, so this converter must supply a concrete
    /// record such as the dimension or measure formula sort variants.
    /// </summary>
    [JsonPropertyName("properties")]
    [JsonConverter(
        typeof(ExternalDashboardChangeSortPropertiesRequestConverter)
    )]
    public required IExternalDashboardChangeSortPropertiesRequest Properties { get; init; }
}
