using System.Text.Json.Serialization;
namespace ZaldeTec.Core.SerializationTypes;

/// <summary>
/// Настройки времени жизни токена
/// </summary>
public record TokenLifetimeSettings : ISettingsGroupMetadata
{
    /// <summary>
    /// Defaults live here so that settings absent from JSON keep them: System.Text.Json runs this
    /// constructor before assigning the properties it finds.
    /// </summary>
    public TokenLifetimeSettings()
    {
        // Every field is text, so Min and Value are numbers as strings; the default 10 is above
        // the minimum 2.
        InactivityTime = new SettingMetadata
        {
            Type = "number",
            Min = "2",
            Value = "10",
            Key = "tokenlifetime.InactivityTime",
            Title = "Время неактивности, мин",
            Required = "true"
        };

        TokenLifeTime = new SettingMetadata
        {
            Type = "number",
            Min = "1",
            Value = "5",
            Key = "tokenlifetime.TokenLifeTime",
            Title = "Время жизни токена, мин",
            Required = "true"
        };
    }

    /// <summary>
    /// Заголовок
    /// </summary>
    public string Title()
    {
        return "Токен";
    }

    /// <summary>
    /// Время неактивности в мин
    /// </summary>
    [JsonPropertyName("InactivityTime")]
    public SettingMetadata InactivityTime { get; init; }

    /// <summary>
    /// Время жизни токена в мин
    /// </summary>
    [JsonPropertyName("TokenLifeTime")]
    public SettingMetadata TokenLifeTime { get; init; }

    /// <summary>
    /// Список настроек
    /// </summary>
    /// <returns>IEnumerable Настроек</returns>
    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        // Yields inactivity first, then lifetime, reading the properties at each enumeration.
        yield return InactivityTime;
        yield return TokenLifeTime;
    }
}
