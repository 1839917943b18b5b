using System.Text.Json.Serialization;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

/// <summary>
/// Расширенная модель настроек инкрементального обновления
/// </summary>
public sealed class IncrementSettingsWithFieldAndOffsetViewModel : IncrementSettingsWithFieldViewModel, IIncrementSettingsViewModelWithField, IIncrementSettingsViewModelWithOffset
{
    /// <summary>
    /// Смещение по значению поля (только для типа обновления WITH_FIELD_AND_OFFSET)
    /// </summary>
    [JsonPropertyName("fieldOffset")]
    public int FieldOffset { get; set; }
}
