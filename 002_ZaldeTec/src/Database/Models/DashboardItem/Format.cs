using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem;

/// <summary>
/// One entry of <see cref="ConditionalFormat.Formats"/>: the settings stored under a key.
/// </summary>
public class Format
{
    [JsonPropertyName("key")]
    public string Key { get; set; }

    [JsonPropertyName("settings")]
    public FormatSetting Settings { get; set; }
}
