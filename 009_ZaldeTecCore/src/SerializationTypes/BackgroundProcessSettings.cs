/*
 * Defines the settings group for background processes. Its one numeric setting holds how many days
 * background processes are kept, with string bounds "1" to "30" and a default of "1".
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Text;
global using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record BackgroundProcessSettings : ISettingsGroupMetadata
{
    public string Title() => "Настройки фоновых процессов";

    [property: JsonPropertyName("BackgroundProcessesStorageTimeInDays")]
    public SettingMetadata BackgroundProcessesStorageTimeInDays { get; init; } = 
        new()
        {
            Type = "number", Min = "1", Max = "30", Value = "1", Key = "backgroundprocess.BackgroundProcessesStorageTimeInDays",
            Title = "Количество дней хранения фоновых процессов",
            Required = "true"
        };

    /// <summary>
    /// Yields the group's only setting, so anything enumerating this group's metadata gets exactly
    /// one item.
    /// </summary>
    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        yield return BackgroundProcessesStorageTimeInDays;
    }
}
