/*
 * Describes a dimension field. It extends the abstract field-properties record with an optional id
 * and a title.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public record ExternalDashboardItemDimensionPropertiesResponse : ExternalDashboardItemFieldPropertiesResponse
{
    /// <summary>
    /// This is nullable, so an absent or null "id" key stays null rather than becoming 0.
    /// </summary>
    [JsonPropertyName("id")]
    public int? Id { get; init; }

    /// <summary>
    /// IsDrillField and the inherited DashboardItemFieldId have no JsonPropertyName, so their JSON
    /// keys follow the serializer's naming options.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = default!;

    /// <summary>
    /// True, если дрилл-поле.
    /// </summary>
    public bool IsDrillField { get; init; }
}
