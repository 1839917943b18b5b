/*
 * Defines a one-entry settings group whose LoadWindowSize setting is a number with Min "1" and
 * default "100000", both held as strings. GetMetadatas yields just that entry.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record LoadWindowSizeSettings : ISettingsGroupMetadata
{
    private readonly SettingMetadata loadWindowSize;

    public string Title() => "Внутреннее хранилище EVVIVIO";

    [JsonPropertyName("LoadWindowSize")]
    public SettingMetadata LoadWindowSize
    {
        get => this.loadWindowSize;
        init => this.loadWindowSize = value;
    }

    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        yield return LoadWindowSize;
    }

    public LoadWindowSizeSettings()
    {
        // Required "true" together with a non-empty default, so a fresh group already satisfies
        // its own minimum.
        LoadWindowSize = new SettingMetadata
        {
            Type = "number",
            Min = "1",
            Value = "100000",
            Key = "loadwindowsize.LoadWindowSize",
            Title = "Размер окна для загрузки",
            Required = "true"
        };
    }
}
