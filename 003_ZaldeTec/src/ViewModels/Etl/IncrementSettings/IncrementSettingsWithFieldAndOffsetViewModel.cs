#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

/// <summary>
/// ByFieldAndOffset kind: the ID field plus an offset that must be above 0.
/// </summary>
public sealed class IncrementSettingsWithFieldAndOffsetViewModel : IncrementSettingsWithFieldViewModel,
    IIncrementSettingsViewModelWithOffset
{
    [JsonPropertyName("fieldOffset")]
    public int FieldOffset { get; set; }
}
