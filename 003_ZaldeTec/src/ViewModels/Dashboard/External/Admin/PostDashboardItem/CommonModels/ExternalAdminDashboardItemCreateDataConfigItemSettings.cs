/*
 * Data-transfer shape for one exploration item's settings, holding an optional width and a
 * previous width.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateDataConfigItemSettings
{
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Width { get; init; }

    /// <summary>
    /// Has no JSON name attribute, so its name comes from the serializer options.
    /// </summary>
    public double? OldWidth { get; init; }
}
