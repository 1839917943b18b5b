/*
 * Theme fields sent by a user; the class is not sealed, so the admin request extends it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Theme.UserPage;

public class UserThemeRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Устаревшее поле.
    /// </summary>
    [Obsolete("Использовать FlatConfigs")]
    [JsonPropertyName("configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? Configs { get; set; }
    /// <summary>
    /// Replacement for the obsolete configs field, read and written under the name flat_configs; it
    /// is left out of the output when null.
    /// </summary>
    [JsonPropertyName("flat_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? FlatConfigs { get; set; }
    /// <summary>
    /// Serialized under its default name and also omitted when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? Visualizations { get; set; }
}
