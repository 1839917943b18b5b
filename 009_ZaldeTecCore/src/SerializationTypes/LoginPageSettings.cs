/*
 * Defines the login-page settings group, made of a bool DisplaySlider defaulting to "true" and an
 * optional string HelperText. Both are built in the constructor and yielded by GetMetadatas in
 * declaration order, with values and limits kept as strings.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record LoginPageSettings : ISettingsGroupMetadata
{
    /// <summary>
    /// Readonly backing fields whose only writers are the init accessors.
    /// </summary>
    private readonly SettingMetadata displaySlider;
    private readonly SettingMetadata helperText;

    public string Title() => "Экран входа";

    [JsonPropertyName("DisplaySlider")]
    public SettingMetadata DisplaySlider
    {
        get => this.displaySlider;
        init => this.displaySlider = value;
    }

    [JsonPropertyName("HelperText")]
    public SettingMetadata HelperText
    {
        get => this.helperText;
        init => this.helperText = value;
    }

    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        yield return DisplaySlider;
        yield return HelperText;
    }

    public LoginPageSettings()
    {
        // Unlike the Enabled flags of the GPT and SMTP groups, this bool defaults to "true" and is
        // Required "true".
        DisplaySlider = new SettingMetadata
        {
            Type = "bool",
            Value = "true",
            Key = "loginpage.DisplaySlider",
            Title = "Отображать слайдер",
            Required = "true"
        };
        // Min "0" admits the empty default, Max "200" sets the upper bound, and Required "false"
        // is consistent with starting empty.
        HelperText = new SettingMetadata
        {
            Type = "string",
            Value = string.Empty,
            Key = "loginpage.HelperText",
            Title = "Вспомогательный текст",
            Required = "false",
            Min = "0",
            Max = "200"
        };
    }
}
