/*
 * Describes the GPT settings group as six SettingMetadata entries, each built with its defaults in
 * the constructor and exposed through an init-only property backed by a readonly field.
 * GetMetadatas yields the entries in a fixed order for callers that walk the group, and the
 * JsonPropertyName attributes fix the JSON names separately from the C# property names. Every
 * flag, default and selection is stored as a string such as "true" or "false", not as bool. The
 * three provider-specific entries carry a ShowOn JSON document keyed by the GPTType setting path,
 * tying each one to either the "Chat" or the "Yandex" option.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record GPTSettings : ISettingsGroupMetadata
{
    /// <summary>
    /// Readonly backing fields whose only writers are the init accessors below, so once
    /// construction and any object initializer finish, the references stay fixed.
    /// </summary>
    private readonly SettingMetadata enabled;
    private readonly SettingMetadata apiKey;
    private readonly SettingMetadata gptType;
    private readonly SettingMetadata modelGPT;
    private readonly SettingMetadata dirIdYandex;
    private readonly SettingMetadata modelYandex;

    /// <summary>
    /// A method rather than a property, so System.Text.Json does not serialize the group heading
    /// along with the settings.
    /// </summary>
    public string Title() => "Настройки GPT";

    /// <summary>
    /// The JSON name "Enabled" is capitalised while the other keys in this group start lowercase;
    /// renaming the C# property leaves the serialized name unchanged, but editing this attribute
    /// changes it.
    /// </summary>
    [JsonPropertyName("Enabled")]
    public SettingMetadata Enabled
    {
        get => this.enabled;
        init => this.enabled = value;
    }

    [JsonPropertyName("apiKey")]
    public SettingMetadata ApiKey
    {
        get => this.apiKey;
        init => this.apiKey = value;
    }

    [JsonPropertyName("GPTType")]
    public SettingMetadata GPTType
    {
        get => this.gptType;
        init => this.gptType = value;
    }

    [JsonPropertyName("modelGpt")]
    public SettingMetadata ModelGPT
    {
        get => this.modelGPT;
        init => this.modelGPT = value;
    }

    [JsonPropertyName("dirIdYandex")]
    public SettingMetadata DirIdYandex
    {
        get => this.dirIdYandex;
        init => this.dirIdYandex = value;
    }

    [JsonPropertyName("modelYandex")]
    public SettingMetadata ModelYandex
    {
        get => this.modelYandex;
        init => this.modelYandex = value;
    }

    /// <summary>
    /// Yields ApiKey before Enabled, which differs from the declaration order, so any consumer
    /// relying on position sees this sequence. As an iterator it reads the properties at
    /// enumeration time, so values replaced through an initializer or with-expression are the ones
    /// returned.
    /// </summary>
    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        yield return ApiKey;
        yield return Enabled;
        yield return GPTType;
        yield return ModelGPT;
        yield return DirIdYandex;
        yield return ModelYandex;
    }

    /// <summary>
    /// Assigns every property a default, and because the setters are init-only, an object
    /// initializer or a with-expression can still replace any of them after this body runs.
    /// </summary>
    public GPTSettings()
    {
        Enabled = new SettingMetadata
        {
            Type = "bool",
            Value = "false",
            Key = "gpt.Enabled",
            Title = "Включено",
            Required = "false",
        };
        // Defaults to an empty key of type "password", with IsOptional "true" and Required
        // "false".
        ApiKey = new SettingMetadata
        {
            Type = "password",
            IsOptional = "true",
            Value = string.Empty,
            Key = "gpt.apiKey",
            Title = "Ключ для доступа к API GPT",
            Required = "false"
        };
        // Starts with a null Value, while the Chat option carries IsSelected "true". The option
        // values "Chat" and "Yandex" are the strings listed in the ShowOn documents of the entries
        // below.
        GPTType = new SettingMetadata
        {
            Type = "select",
            Value = null,
            Key = "gpt.GPTType",
            Title = "Выбранная GPT",
            IsMulti = "false",
            Required = "true",
            Options = new List<OptionSettingMetadata>
            {
                new OptionSettingMetadata
                {
                    // Only the first option is marked IsSelected "true"; the second is "false".
                    Value = "Chat",
                    Title = "Chat",
                    Required = null,
                    IsSelected = "true"
                },
                new OptionSettingMetadata
                {
                    Value = "Yandex",
                    Title = "Yandex",
                    Required = null,
                    IsSelected = "false"
                }
            }
        };
        // The model list for the Chat provider. Its ShowOn document maps the path
        // "gpt/settings/GPTType" to ["Chat"], and each construction parses that literal into a new
        // JsonDocument.
        ModelGPT = new SettingMetadata
        {
            Type = "select",
            IsOptional = "false",
            Value = null,
            Key = "gpt.modelGpt",
            Title = "Используемая модель",
            IsMulti = "false",
            Required = "true",
            Options = new List<OptionSettingMetadata>
            {
                new OptionSettingMetadata
                {
                    // Each option's Value holds the model identifier string and its Title a
                    // separate label. Only gpt-3.5-turbo is flagged IsSelected "true" among the
                    // six.
                    Value = "gpt-3.5-turbo",
                    Title = "ChatGpt3_5Turbo",
                    Required = null,
                    IsSelected = "true"
                },
                new OptionSettingMetadata
                {
                    Value = "gpt-3.5-turbo-0301",
                    Title = "ChatGpt3_5Turbo0301",
                    Required = null,
                    IsSelected = "false"
                },
                new OptionSettingMetadata
                {
                    Value = "gpt-4",
                    Title = "Gpt_4",
                    Required = null,
                    IsSelected = "false"
                },
                new OptionSettingMetadata
                {
                    Value = "gpt-4-0314",
                    Title = "Gpt_4_0314",
                    Required = null,
                    IsSelected = "false"
                },
                new OptionSettingMetadata
                {
                    Value = "gpt-4-32k",
                    Title = "Gpt_4_32k",
                    Required = null,
                    IsSelected = "false"
                },
                new OptionSettingMetadata
                {
                    Value = "gpt-4-32k-0314",
                    Title = "Gpt_4_32k_0314",
                    Required = null,
                    IsSelected = "false"
                }
            },
            ShowOn = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonDocument>("{\n  \"gpt/settings/GPTType\": [\n    \"Chat\"\n  ]\n}")
        };
        // A free string with a null default whose ShowOn document lists "Yandex" under the GPTType
        // path, matching ModelYandex's document.
        DirIdYandex = new SettingMetadata
        {
            Type = "string",
            IsOptional = "true",
            Value = null,
            Key = "gpt.dirIdYandex",
            Title = "Директория Yandex",
            Required = "true",
            ShowOn =
            System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonDocument>("{\n  \"gpt/settings/GPTType\": [\n    \"Yandex\"\n  ]\n}")
        };
        // The model list for the Yandex provider, linked through ShowOn to the "Yandex" GPTType
        // option, as DirIdYandex is.
        ModelYandex = new SettingMetadata
        {
            Type = "select",
            IsOptional = "false",
            Value = null,
            Key = "gpt.modelYandex",
            Title = "Используемая модель",
            IsMulti = "false",
            Required = "true",
            Options = new List<OptionSettingMetadata>
            {
                new OptionSettingMetadata
                {
                    // Of the three Yandex options, only yandexgpt/latest carries IsSelected
                    // "true", so here the preselection is the second entry rather than the first.
                    Value = "yandexgpt-lite/latest",
                    Title = "YandexGPT Lite",
                    Required = null,
                    IsSelected = "false"
                },
                new OptionSettingMetadata
                {
                    Value = "yandexgpt/latest",
                    Title = "YandexGPT Pro",
                    Required = null,
                    IsSelected = "true"
                },
                new OptionSettingMetadata
                {
                    Value = "YandexGPT Lite RC",
                    Title = "Gpt_4",
                    Required = null,
                    IsSelected = "false"
                }
            },
            ShowOn = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonDocument>(
                "{\n  \"gpt/settings/GPTType\": [\n    \"Yandex\"\n  ]\n}")
        };
    }
}
