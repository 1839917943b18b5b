/*
 * Holds a typed list of data-config items for a dashboard item create request, with the type
 * written as a JSON string and the list never null.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateDataConfig
{
    [JsonPropertyName("type")] [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalGraphDataConfigSchemaType Type { get; init; }

    private List<ExternalAdminDashboardItemCreateDataConfigItem> _data;
    
    [JsonPropertyName("data")]
    public List<ExternalAdminDashboardItemCreateDataConfigItem> Data
    {
        get => _data;
        // A null given here, such as JSON "data": null, becomes an empty list; the constructor
        // covers a missing key the same way.
        init => _data = value ?? [];
    }

    public ExternalAdminDashboardItemCreateDataConfig() =>
        _data = [];
}
