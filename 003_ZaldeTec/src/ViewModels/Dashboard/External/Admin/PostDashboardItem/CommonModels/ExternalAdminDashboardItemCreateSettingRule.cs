/*
 * Declares the JSON form of a format rule, each property under the key its JsonPropertyName gives;
 * every member but Id is nullable, so an absent key leaves it null, while an absent id reads as 0.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

/// <summary>
/// A rule of a format setting: a value range (or a below/above test) and how matching values look.
/// </summary>
public sealed record ExternalAdminDashboardItemCreateSettingRule
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("min")]
    public double? Min { get; init; }

    [JsonPropertyName("max")]
    public double? Max { get; init; }

    [JsonPropertyName("color")]
    public string? Color { get; init; }

    [JsonPropertyName("icon")]
    public string? Icon { get; init; }

    /// <summary>
    /// Less and More are separate nullable flags, and this record does not stop both from being
    /// set.
    /// </summary>
    [JsonPropertyName("less")]
    public bool? Less { get; init; }

    [JsonPropertyName("more")]
    public bool? More { get; init; }

    /// <summary>
    /// The colors are plain strings; no color format is checked here.
    /// </summary>
    [JsonPropertyName("minColor")]
    public string? MinColor { get; init; }

    [JsonPropertyName("maxColor")]
    public string? MaxColor { get; init; }

    [JsonPropertyName("zeroColor")]
    public string? ZeroColor { get; init; }

    [JsonPropertyName("reverseDirection")]
    public bool? ReverseDirection { get; init; }
}
