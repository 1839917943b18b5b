/*
 * Describes one setting for JSON exchange: its current value as a string, display and validation
 * hints, and an optional list of choices. Flags and bounds are also strings, so a boolean is
 * stored as the text "true" or "false". Optional hints are left out of the output when they are
 * null. GetValue converts the string value to int or bool, and GetSelectedOption finds the chosen
 * entry among Options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record SettingMetadata
{
    [JsonPropertyName("value")]
    public string Value { get; set; } = null!;
    
    [JsonPropertyName("title")]
    public string Title { get; init; } = null!;
    
    [JsonPropertyName("required")]
    public string Required { get; init; } = null!;

    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Type { get; init; }

    [JsonPropertyName("isOptional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IsOptional { get; init; }

    [JsonPropertyName("min")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Min { get; init; }

    [JsonPropertyName("max")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Max { get; init; }

    [JsonPropertyName("isMulti")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IsMulti { get; init; }

    [JsonPropertyName("options")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<OptionSettingMetadata>? Options { get; init; }

    [JsonPropertyName("showOn")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? ShowOn { get; init; }

    [JsonPropertyName("warning")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Warning { get; init; }
    
    [JsonPropertyName("hint")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Hint { get; init; }

    public string Key { get; init; } = null!;

    /// <summary>
    /// Returns the first option whose IsSelected is exactly the lowercase text "true" (ordinal and
    /// case-sensitive). Returns null when Options is null or no option matches.
    /// </summary>
    public OptionSettingMetadata? GetSelectedOption()
    {
        return Options?.FirstOrDefault(p => p.IsSelected == "true");
    }

    /// <summary>
    /// Picks the parser from the runtime type of a freshly constructed T. For example, Value "30"
    /// with T as int gives 30, while "abc" makes int.Parse throw FormatException.
    /// </summary>
    public T GetValue<T>() where T : new()
    {
        T value;
        
        var t = new T();

        if (t is int)
        {
            value = (T)(object)int.Parse(Value);
        }
        else if (t is bool)
        {
            // bool.Parse accepts "true" or "false" in any letter case, ignores surrounding
            // whitespace, and throws for any other text.
            value = (T)(object)bool.Parse(Value);
        }
        else if (t is string)
        {
            value = (T)(object)Value;
        }
        else
        {
            // Any T other than int, bool or string ends here with an exception.
            throw new Exception($"GetValue нельзя использовать с типом {typeof(T)}");
        }

        return value;
    }
}

/// <summary>
/// One selectable choice in SettingMetadata.Options. IsSelected is the string that
/// GetSelectedOption compares with "true".
/// </summary>
public record OptionSettingMetadata
{
    [JsonPropertyName("value")]
    public string Value { get; set; } = null!;
    
    [JsonPropertyName("title")]
    public string Title { get; init; } = null!;
    
    [JsonPropertyName("required")]
    public string Required { get; init; } = null!;
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IsSelected { get; set; } = null!;
}
