/*
 * Settings group with one boolean setting, Enabled, keyed "useful.Enabled". Its default value is
 * the string "false", it is not required, and GetMetadatas yields only that setting.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Text;
global using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record UsefulSettings : ISettingsGroupMetadata
{
    public string Title() => "Блок 'Полезное'";

    [property: JsonPropertyName("Enabled")]
    public SettingMetadata Enabled { get; init; } = 
        new()
        {
            Type = "bool", Value = "false", Key = "useful.Enabled",
            Title = "Включено",
            Required = "false"
        };

    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        yield return Enabled;
    }
}
