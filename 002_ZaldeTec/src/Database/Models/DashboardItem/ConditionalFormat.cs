/*
 * Holds one conditional formatting rule for JSON exchange: the path it applies to, a format name,
 * and its list of formats.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem;

public class ConditionalFormat
{
    [JsonPropertyName("path")]
    public string Path { get; set; }
    [JsonPropertyName("formatName")]
    public string FormatName { get; set; }
    /// <summary>
    /// A payload that omits "formats" leaves this as an empty list rather than null.
    /// </summary>
    [JsonPropertyName("formats")]
    public List<Format> Formats { get; set; } = new List<Format>();
}
