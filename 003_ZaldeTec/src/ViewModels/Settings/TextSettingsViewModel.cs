/*
 * Carries optional helper text, serialized to JSON as helperText.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Settings;

public sealed class TextSettingsViewModel
{
    [JsonPropertyName("helperText")]
    public string? HelperText { get; set; }
}
