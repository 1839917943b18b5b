/*
 * Models reference-line chart settings for JSON. ReferenceLineViewModel ties an axis and sort
 * order to line styling, mark label styling and conditional display. LineSettingsViewModel and
 * MarkSettingsViewModel each keep conditional formatting under the conditionalFormating key, read
 * and written by ReferenceLineConditionalFormatViewModelConverter.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Settings;

public sealed class ReferenceLineViewModel
{
    /// <summary>
    /// Key is excluded from JSON, so it stays null after deserialization unless code assigns it.
    /// </summary>
    [JsonIgnore]
    public string Key { get; set; }

    public string Axis { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// Nullable, so an absent value stays distinct from an explicit false.
    /// </summary>
    public bool? IsConditionalDisplayEnabled { get; set; }

    public LineSettingsViewModel Line { get; set; }

    public MarkSettingsViewModel Mark { get; set; }

    [JsonPropertyName("conditionalDisplay")]
    public ConditionalDisplayViewModel ConditionalDisplayViewModel { get; set; }
}

public sealed class LineSettingsViewModel
{
    /// <summary>
    /// Type and Color are init-only: deserialization can set them, but other code can only set them
    /// in an object initializer.
    /// </summary>
    public string Type { get; init; }

    public string Color { get; init; }

    public string Value { get; set; }

    [JsonConverter(typeof(ReferenceLineConditionalFormatViewModelConverter))]
    [JsonPropertyName("conditionalFormating")]
    public List<ConditionalFormatViewModel> ConditionalFormatting { get; set; }
}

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

    [JsonConverter(typeof(ReferenceLineConditionalFormatViewModelConverter))]
    [JsonPropertyName("conditionalFormating")]
    public List<ConditionalFormatViewModel> ConditionalFormatting { get; set; }
}
