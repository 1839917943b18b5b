/*
 * Integer x/y coordinates of a dashboard item, serialized as lowercase "x" and "y" JSON
 * properties.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels
{
    public sealed record ExternalAdminDashboardItemCreatePosition
    {
        [JsonPropertyName("x")]
        public int X { get; init; }
        [JsonPropertyName("y")]
        public int Y { get; init; }
    }
}
