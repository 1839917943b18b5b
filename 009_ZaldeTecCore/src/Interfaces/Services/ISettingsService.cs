/*
 * Replaces settings, or reads them as a whole, by group type or enum, as mail settings, or as a
 * raw value by key.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.Core.Interfaces.Services;

public interface ISettingsService
{
    void UpdateSettings(AllSettings allSettings);
    /// <summary>
    /// The new() constraint requires T to have a public parameterless constructor.
    /// </summary>
    T GetSettingsByGroup<T>() where T : class, ISettingsGroupMetadata, new();
    ISettingsGroupMetadata GetSettingsByGroup(SettingsGroup settingsGroup);
    AllSettings GetAllSettings();
    IMailSettings GetMailSettings();
    Task<IOperationResult<string>> GetRawSettingValueAsync(SettingsGroup group, string key, CancellationToken cToken = default);
}
