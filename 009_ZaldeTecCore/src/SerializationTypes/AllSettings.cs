/*
 * Gathers every settings group into one record that is written to and read from JSON, each group
 * under a fixed lowercase key. Each group property starts as a new SettingsGroup, so a payload
 * that lacks a key still yields a non-null group. GetSettingsGroupMetadatas walks the groups in
 * declaration order and joins their setting metadata into one flat list.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record AllSettings
{
    [JsonPropertyName("passwordpolicy")]
    public SettingsGroup<PasswordPolicySettings> PasswordPolicy { get; init; } = new();

    [JsonPropertyName("securitylogs")]
    public SettingsGroup<SecuritylogsSettings> SecurityLogs { get; init; } = new();

    [JsonPropertyName("adlogin")]
    public SettingsGroup<AdLoginSettings> AdLogin { get; init; } = new();

    [JsonPropertyName("cartography")]
    public SettingsGroup<CartographySettings> Cartography { get; init; } = new();

    [JsonPropertyName("failedaccess")]
    public SettingsGroup<FailedAccessSettings> FailedAccess { get; init; } = new();

    [JsonPropertyName("tokenlifetime")]
    public SettingsGroup<TokenLifetimeSettings> TokenLifetime { get; init; } = new();

    [JsonPropertyName("gpt")]
    public SettingsGroup<GPTSettings> GPT { get; init; } = new();

    [JsonPropertyName("smtp")]
    public SettingsGroup<SMTPSettings> SMTP { get; init; } = new();

    [JsonPropertyName("loadwindowsize")]
    public SettingsGroup<LoadWindowSizeSettings> LoadWindowSize { get; init; } = new();

    [JsonPropertyName("loginpage")]
    public SettingsGroup<LoginPageSettings> LoginPage { get; init; } = new();

    [JsonPropertyName("backgroundprocess")]
    public SettingsGroup<BackgroundProcessSettings> BackgroundProcess { get; init; } = new();
    
    /// <summary>
    /// JsonIgnore keeps Useful out of both writing and reading, so after deserialization it holds
    /// the group created by its initializer. GetSettingsGroupMetadatas still includes its metadata.
    /// </summary>
    [JsonIgnore]
    [JsonPropertyName("useful")]
    public SettingsGroup<UsefulSettings> Useful { get; init; } = new();

    /// <summary>
    /// Builds a new list on each call, so changing the result does not touch the groups. Entries
    /// follow the order of the AddRange calls below, group by group, from PasswordPolicy through
    /// Useful.
    /// </summary>
    public IEnumerable<SettingMetadata> GetSettingsGroupMetadatas()
    {
        var metadatas = new List<SettingMetadata>();
        metadatas.AddRange(PasswordPolicy.Settings.GetMetadatas());
        metadatas.AddRange(SecurityLogs.Settings.GetMetadatas());
        metadatas.AddRange(AdLogin.Settings.GetMetadatas());
        metadatas.AddRange(Cartography.Settings.GetMetadatas());
        metadatas.AddRange(FailedAccess.Settings.GetMetadatas());
        metadatas.AddRange(TokenLifetime.Settings.GetMetadatas());
        metadatas.AddRange(GPT.Settings.GetMetadatas());
        metadatas.AddRange(SMTP.Settings.GetMetadatas());
        metadatas.AddRange(LoadWindowSize.Settings.GetMetadatas());
        metadatas.AddRange(LoginPage.Settings.GetMetadatas());
        metadatas.AddRange(BackgroundProcess.Settings.GetMetadatas());
        metadatas.AddRange(Useful.Settings.GetMetadatas());
        
        return metadatas;
    }
}
