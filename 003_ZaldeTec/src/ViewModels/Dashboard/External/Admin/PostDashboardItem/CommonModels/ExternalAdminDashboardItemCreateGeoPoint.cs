/*
 * Holds a geo point's form type, serialized as its enum member name, and a color string.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;


namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;


public sealed record ExternalAdminDashboardItemCreateGeoPoint
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalPointFormType Type { get; init; }
    public string Color { get; init; }
}
