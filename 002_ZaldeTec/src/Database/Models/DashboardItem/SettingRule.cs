using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem;

/// <summary>
/// One rule of a <see cref="FormatSetting"/>: a value range (Min..Max, Less/More marking the open
/// ends) with the color or icon it gets, or a color scale (MinColor, ZeroColor, MaxColor).
/// </summary>
public class SettingRule
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("min")]
    public double? Min { get; set; }

    [JsonPropertyName("max")]
    public double? Max { get; set; }

    [JsonPropertyName("color")]
    public string? Color { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("less")]
    public bool? Less { get; set; }

    [JsonPropertyName("more")]
    public bool? More { get; set; }

    [JsonPropertyName("minColor")]
    public string? MinColor { get; set; }

    [JsonPropertyName("maxColor")]
    public string? MaxColor { get; set; }

    [JsonPropertyName("zeroColor")]
    public string? ZeroColor { get; set; }

    [JsonPropertyName("reverseDirection")]
    public bool? ReverseDirection { get; set; }
}
