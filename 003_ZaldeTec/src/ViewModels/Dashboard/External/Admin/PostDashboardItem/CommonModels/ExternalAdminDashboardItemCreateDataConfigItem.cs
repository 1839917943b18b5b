using JetBrains.Annotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

/// <summary>
/// Represents dashboard item config item
/// </summary>
[PublicAPI]
public sealed record ExternalAdminDashboardItemCreateDataConfigItem
{
    /// <summary>
    /// Type of config item
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalConfigValueType Type { get; init; }

    /// <summary>
    /// Dashboard item config item properties
    /// </summary>
    [JsonPropertyName("properties")]
    public required ExternalAdminDashboardItemCreateDataConfigItemProperties Properties { get; init; }

    /// <summary>
    /// Style properties for the component
    /// </summary>
    /// <remarks>
    /// Only for title pivot table
    /// </remarks>
    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateDataConfigItemSettings? Settings { get; init; }
}
