/*
 * Combines a property type enum with the formula properties that go with it.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateCustomTypeProperties {

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }

    [JsonPropertyName("properties")]
    public required ExternalAdminDashboardItemCreateCustomValueFormulaProperties Properties { get; init; }

}
