using System.Text.Json.Serialization;

namespace ZaldeTec.Resources;

/// <summary>
/// The filter types the client offers, per kind of field; read from the
/// <see cref="FileResources.FileResources.filterTypes"/> catalogue.
/// </summary>
public sealed class FilterTypes
{
    [JsonPropertyName("string")]
    public List<FilterType> String { get; set; } = new();

    [JsonPropertyName("numeric")]
    public List<FilterType> Numeric { get; set; } = new();

    [JsonPropertyName("datetime")]
    public List<FilterType> Datetime { get; set; } = new();

    [JsonPropertyName("boolean")]
    public List<FilterType> Boolean { get; set; } = new();
}

/// <summary>
/// One filter type of the catalogue.
/// </summary>
public sealed class FilterType
{
    /// <summary>
    /// Name of the <see cref="Core.Enums.FilterType"/> member.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// Shown title.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; }

    /// <summary>
    /// What the user enters: text, list, range or none.
    /// </summary>
    [JsonPropertyName("input")]
    public string Input { get; set; }
}
