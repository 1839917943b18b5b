/*
 * Holds the optional geo settings for a dashboard item being created: size, point style, shelves
 * (in Fields), line, legend, server, source type, layers and URL. Each property is skipped when
 * serializing if it is null, so the JSON carries only the settings that were set.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;


namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;


public sealed record ExternalAdminDashboardItemCreateGeoParameters
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateGeoSize? Size { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateGeoPoint? Point { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateGeoLine? Line { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateGeoShelves? Fields { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateGeoLegend? Legend { get; init; }

    /// <summary>
    /// Serialized under the name "server" rather than the property name.
    /// </summary>
    [JsonPropertyName("server")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GeoServerId { get; init; }

    /// <summary>
    /// The enum is written as its member name rather than as a number; unlike the init-only
    /// properties above, Type, Layers and Url can be reassigned after construction.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalGenerationSourceType? Type { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Layers { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; set; }
}
