/*
 * JSON model for the line part of a reference line, holding its type, colour, value and
 * conditional formatting rules.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class LineSettingsViewModel
{
    /// <summary>
    /// Type and Color are init-only, so they can be set only during object creation or
    /// deserialization; Value stays settable afterwards.
    /// </summary>
    public string Type { get; init; }
    public string Color { get; init; }
    public string Value { get; set; }

    /// <summary>
    /// The JSON key is fixed explicitly, so renaming the property does not change the wire format,
    /// and the custom converter reads and writes the list.
    /// </summary>
    [JsonConverter(typeof(ReferenceLineConditionalFormatViewModelConverter))]
    [JsonPropertyName("conditionalFormating")]
    public List<ConditionalFormatViewModel> ConditionalFormatting { get; set; }
}
