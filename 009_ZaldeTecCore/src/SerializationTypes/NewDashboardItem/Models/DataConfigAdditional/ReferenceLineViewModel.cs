/*
 * JSON model for a single reference line. It ties an axis and a sort order to line settings, mark
 * settings and an optional conditional display block.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class ReferenceLineViewModel
{
    /// <summary>
    /// Key is excluded from JSON in both directions, so it is never read from input and must be
    /// assigned in code.
    /// </summary>
    [JsonIgnore]
    public string Key { get; set; }
    public string Axis { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Nullable, so a missing JSON value stays null and can be told apart from an explicit false.
    /// </summary>
    public bool? IsConditionalDisplayEnabled { get; set; }
    public LineSettingsViewModel Line { get; set; }
    public MarkSettingsViewModel Mark { get; set; }
    /// <summary>
    /// Maps the JSON key conditionalDisplay to this differently named property.
    /// </summary>
    [JsonPropertyName("conditionalDisplay")]
    public ConditionalDisplayViewModel ConditionalDisplayViewModel { get; set; }
}
