/*
 * Mutable theme record that keeps configuration and visualization data as unparsed JSON documents.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.ThemeDTOs;

public record ThemeDTO
{
    public string Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Fixes the JSON name to "configs" whatever naming policy the serializer applies.
    /// </summary>
    [JsonPropertyName("configs")]
    public JsonDocument Configs { get; set; }

    public JsonDocument Visualizations { get; set; }

    public bool IsOwner { get; set; }
    public bool IsDefault { get; set; }
    public bool IsSystem { get; set; }
}
