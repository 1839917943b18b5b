using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.Core.Interfaces.Services;

public interface ISettingsService
{
    void UpdateSettings(AllSettings allSettings);
    /// <summary>
    /// T needs a public parameterless constructor, which the new() constraint enforces.
    /// </summary>
    T GetSettingsByGroup<T>() where T : class, ISettingsGroupMetadata, new();
    /// <summary>
    /// Untyped lookup by group enum; the caller casts the result to the concrete group type.
    /// </summary>
    ISettingsGroupMetadata GetSettingsByGroup(Enums.SettingsGroup settingsGroup);
    AllSettings GetAllSettings();
    IMailSettings GetMailSettings();
    /// <summary>
    /// Получает значение определённого свойства систеных настроек, без его преобразования, в т.е. напрямую из базы в виде строки.
    /// </summary>
    /// <param name="group">Группа системных настроек (см. <see cref="Enums.SettingsGroup"/>).</param>
    /// <param name="key">Ключ свойства (см. <see cref="SettingMetadata.Key"/>)</param>
    /// <returns>Значение системной настройки.</returns>
    Task<IOperationResult<string>> GetRawSettingValueAsync(Enums.SettingsGroup group, string key, CancellationToken cToken = default);
}
