/*
 * JSON model for the label mark drawn on a reference line. It covers whether the mark and its
 * title are shown, the title text, position, font, colours, background and number formatting,
 * along with conditional formatting rules.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class MarkSettingsViewModel
{
    public bool Enabled { get; set; }
    public string Title { get; set; }
    public bool TitleEnabled { get; set; }
    public string ConditionalTitle { get; set; }
    public string Position { get; set; }
    public string Font { get; set; }
    public int FontSize { get; set; }
    public string FontColor { get; set; }
    public string BackgroundColor { get; set; }
    public bool BackgroundEnabled { get; set; }
    public string Format { get; set; }
    public string Suffix { get; set; }
    public int DecimalPlaces { get; set; }

    /// <summary>
    /// Uses the same explicit key and converter as the line settings, so conditional formatting for
    /// lines and marks is read and written in one shape.
    /// </summary>
    [JsonConverter(typeof(ReferenceLineConditionalFormatViewModelConverter))]
    [JsonPropertyName("conditionalFormating")]
    public List<ConditionalFormatViewModel> ConditionalFormatting { get; set; }
}
