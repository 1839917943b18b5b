/*
 * Holds only the mode, as JSON "type"; the converter reads it to pick the class.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public class SimpleIncrementSettingsViewModel : Interfaces.IIncrementSettingsViewModel
{
    [JsonPropertyName("type")]
    public IncrementalTransferMode Type { get; set; }
}
