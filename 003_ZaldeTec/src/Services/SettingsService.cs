/*
 * Keeps one AllSettings object in the memory cache, filled from Settings rows keyed as
 * "group.key", and writes edited settings back by replacing the whole table. InitSettings returns
 * the cached object or builds one through SetMetadataValues, which copies database values onto the
 * metadata, caches the result and, if any metadata key has no row, calls UpdateSettings to write
 * the full set. UpdateSettings validates each value, encrypts passwords, rewrites the rows,
 * notifies the mediator, recaches the object it was given and writes one audit record per changed
 * group. The group getters read the cached object, while GetRawSettingValueAsync and
 * GetMailSettings query the database directly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Settings;
using ZaldeTec.Mediators.Interfaces;
using System.Data;


namespace ZaldeTec.Services;


public sealed class SettingsService:ISettingsService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ICredentialsService _credentialsService;
    private readonly IAuditService _auditService;
    private readonly ISettingsMediator _settingsMediator;
    private readonly IMemoryCache _memoryCache;
    /// <summary>
    /// The single cache entry that holds the AllSettings instance; it is set without expiration
    /// options, so it changes only when SetMetadataValues or UpdateSettings replaces it.
    /// </summary>
    private const string MEMORY_KEY = "AllSettingsMemoryKey";
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public SettingsService(ZaldeTecDatabaseContext db
        , ICredentialsService credentialsService
        , IAuditService auditService, ISettingsMediator settingsMediator
        , IMemoryCache memoryCache
        , ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = db;
        _credentialsService = credentialsService;
        _auditService = auditService;
        _settingsMediator = settingsMediator;
        _memoryCache = memoryCache;
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// Reads the database only on a cache miss; on a hit the cached instance is returned as it is,
    /// with no new query.
    /// </summary>
    private AllSettings InitSettings()
    {
        //this is necessary to persists object across threads 
        _memoryCache.TryGetValue(MEMORY_KEY, out AllSettings? allSettings);
        if (allSettings != null)
        {
            return allSettings;
        }
        allSettings = new AllSettings();

        SetMetadataValues(allSettings);
        return allSettings;
    }

    private void SetMetadataValues(AllSettings allSettings)
    {
        // Builds the same "group.key" strings that metadata keys use, e.g. group smtp with key
        // "Server" becomes "smtp.Server"; ToDictionary throws if two rows give the same string.
        var dbSettings = _db.Settings.ToDictionary(
            p => p.Group + "." + p.Key,
            p => p.Value);

        var shouldBackApplySettings = false;
        var metadatas = allSettings.GetSettingsGroupMetadatas();
        foreach (var metadata in metadatas)
        {
            // A metadata entry with no row keeps whatever value AllSettings gave it and flags the
            // set to be written back, so the missing row gets created.
            if (!dbSettings.ContainsKey(metadata.Key))
            {
                shouldBackApplySettings = true;
                continue;
            }

            // Option-based entries store their choice by marking options rather than setting
            // Value; IsSelected is the text "true" or "false". For example, a stored value "High"
            // marks an option "high" as "true", because the comparison ignores case.
            if (metadata.Options!= null && metadata.Options.Count>0)
            {
                foreach (var option in metadata.Options.NotNull())
                {
                    option.IsSelected = string.Equals(option.Value, dbSettings[metadata.Key],
                        StringComparison.OrdinalIgnoreCase).ToString().ToLower();
                }
            }
            else
            {
                // Password values are never put on the cached object; UpdateSettings reads an
                // empty password as "unchanged" and keeps the stored ciphertext.
                metadata.Value = metadata.Type == "password" ? null : dbSettings[metadata.Key];
            }
            
        }

        //caching settings for long term without any expiration
        _memoryCache.Remove(MEMORY_KEY);
        // The object is cached before the write-back, so the InitSettings call inside
        // UpdateSettings finds it and does not build the settings again in a loop.
        _memoryCache.Set(MEMORY_KEY, allSettings);
        
        // Writes the whole set, including default values for the keys that had no row.
        if(shouldBackApplySettings)
            UpdateSettings(allSettings); //just in case if some settings are missing in db
    }

    /// <summary>
    /// Retrieves the raw string value for a specific setting based on its group and key.
    /// </summary>
    /// <param name="group">The group of the setting.</param>
    /// <param name="key">The key within the group (e.g., "PwdMinLength").</param>
    /// <param name="cToken">cToken</param>
    /// <pixDoc>
    /// <category>Parameters</category>
    /// <name>GetRawSettingValueAsync</name>
    /// <description>Fetches the raw string value of a setting. 
    /// Does not convert to object types. Use this for generic lookups.
    /// String should not convert NULL. It will be NULL</description>
    /// <parameter name="group">The settings group enum.</parameter>
    /// <parameter name="key">The specific setting key.</parameter>
    /// </pixDoc>
    public async Task<IOperationResult<string?>> GetRawSettingValueAsync(SettingsGroup group, string key,
        CancellationToken cToken=default)
    {
        try
        {
            // SingleOrDefaultAsync throws when more than one row matches; that exception, like any
            // other, becomes an Error result. A matching row with a null Value still gives Success
            // carrying null.
            var setting = await _db.Settings
                .SingleOrDefaultAsync(s => s.Group == group && s.Key == key, cToken);
            
            return setting == null 
                ? OperationResult.NotFound<string?>() 
                : OperationResult.Success<string?>(setting.Value);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<string?>(ex);
        }
    }

    public AllSettings GetAllSettings()
    {
        return InitSettings();
    }
    /// <pixDoc>
    /// <category>Application.Settings</category>
    /// <name>GetSettingsByGroup</name>
    /// <description>
    /// Retrieves all settings within a specific settings group based on the type of the provided settings object type.
    /// It dynamically initializes settings internally and resolves the corresponding settings group to
    /// fetch or construct the relevant settings object.
    /// </description>
    /// <returns>Returns an instance of the settings object (of a specific type) containing all settings in the specified group.</returns>
    /// </pixDoc>
    public T GetSettingsByGroup<T>() where T : class, ISettingsGroupMetadata, new()
    {
        // The trace scope is disposed when the method returns or throws.
        using var x = _traceLogger.DeriveTraceEventsLogScope($"{nameof(SettingsService)}.{nameof(GetSettingsByGroup)}");
        var allSettings = InitSettings();
        // The new T instance is used only to pick a case by its type; the result is the group's
        // Settings object from the cached AllSettings, cast with as, so it is null if that object
        // is not a T. A type with no case throws.
        return new T() switch
        {
            PasswordPolicySettings => allSettings.PasswordPolicy.Settings as T,
            SecuritylogsSettings => allSettings.SecurityLogs.Settings as T,
            AdLoginSettings => allSettings.AdLogin.Settings as T,
            CartographySettings => allSettings.Cartography.Settings as T,
            FailedAccessSettings => allSettings.FailedAccess.Settings as T,
            TokenLifetimeSettings => allSettings.TokenLifetime.Settings as T,
            GPTSettings => allSettings.GPT.Settings as T,
            SMTPSettings => allSettings.SMTP.Settings as T,
            LoadWindowSizeSettings => allSettings.LoadWindowSize.Settings as T,
            LoginPageSettings => allSettings.LoginPage.Settings as T,
            BackgroundProcessSettings => allSettings.BackgroundProcess.Settings as T,
            UsefulSettings => allSettings.Useful.Settings as T,
            _ => throw new Exception($"Unknown settings group: {typeof(T)}")
        };
    }

    /// <summary>
    /// Same mapping as the generic overload, chosen by enum value and returned without a cast.
    /// </summary>
    public ISettingsGroupMetadata GetSettingsByGroup(SettingsGroup settingsGroup)
    {
        AllSettings allSettings = InitSettings();
        return settingsGroup switch
        {
            SettingsGroup.passwordpolicy => allSettings.PasswordPolicy.Settings,
            SettingsGroup.securitylogs => allSettings.SecurityLogs.Settings,
            SettingsGroup.adlogin => allSettings.AdLogin.Settings,
            SettingsGroup.cartography => allSettings.Cartography.Settings,
            SettingsGroup.failedaccess => allSettings.FailedAccess.Settings,
            SettingsGroup.tokenlifetime => allSettings.TokenLifetime.Settings,
            SettingsGroup.gpt => allSettings.GPT.Settings,
            SettingsGroup.smtp => allSettings.SMTP.Settings,
            SettingsGroup.loadwindowsize => allSettings.LoadWindowSize.Settings,
            SettingsGroup.loginpage => allSettings.LoginPage.Settings,
            SettingsGroup.backgroundprocess => allSettings.BackgroundProcess.Settings,
            SettingsGroup.useful => allSettings.Useful.Settings,
            _ => throw new Exception("Unknown settings group: settingsGroup"),
        };
    }

    public void UpdateSettings(AllSettings allSettings)
    {
        var changedParameters = new List<ChangedParameterRecord>();
        // Locking on the cache instance serializes updates that run in this process. When
        // SetMetadataValues calls this method, it runs on the same thread, and the lock allows
        // that re-entry.
        lock (_memoryCache)
        {
            // Makes sure the cache is filled, and missing rows are written back, before the
            // current rows are read; the returned object is not used.
            InitSettings();

            var forDb = new List<Settings>();
            Dictionary<string, string> dbSettings = _db.Settings.ToDictionary(
                p => p.Group + "." + p.Key, p => p.Value);

            var allNewSettings = allSettings.GetSettingsGroupMetadatas();

            foreach (var settingVariable in allNewSettings)
            {
                // Metadata keys have the form "group.key", e.g. "smtp.Port" splits into ["smtp",
                // "Port"]; the first part must parse as a SettingsGroup name.
                var key = settingVariable.Key.Split('.');

                // A validation exception stops the loop before any database change, so an invalid
                // value leaves the table and the cache as they were.
                var newValue = ValidateNewValue(settingVariable);
                var oldValue = dbSettings.GetValueOrDefault(settingVariable.Key);

                // An empty result for a password means the user entered none, so the stored
                // ciphertext is written again.
                if (settingVariable.Type=="password" && string.IsNullOrEmpty(newValue))
                {
                    newValue = oldValue; //credential was not changed
                }

                forDb.Add(new Settings
                {
                    Group = Enum.Parse<SettingsGroup>(key[0]),
                    Key = key[1],

                    Value = newValue,
                });

                // Compares stored text with new text. Password values are shown as "(encrypted)"
                // in the audit. Value holds the group name for now, so AddAudits can group the
                // records.
                if (oldValue != newValue)
                {
                    changedParameters.Add(new ChangedParameterRecord
                    {
                        ParameterName = key[1],
                        OldValue = settingVariable.Type == "password" ? "(encrypted)" : oldValue,
                        NewValue = settingVariable.Type =="password" ? "(encrypted)" : newValue,
                        Value = key[0],
                    });
                }

                // Clears the password from the object that is about to be cached, matching what
                // SetMetadataValues does.
                if (settingVariable.Type == "password")
                {
                    settingVariable.Value = null;
                }
            }

            // Deletes every row and inserts the new set in one SaveChanges, so rows whose key has
            // no metadata entry are dropped.
            _db.Settings.RemoveRange(_db.Settings.ToList());
            _db.Settings.AddRange(forDb);
            _db.SaveChanges();

            // Only the token lifetime group is sent to the mediator, whichever groups changed.
            _settingsMediator.Notify(allSettings.TokenLifetime.Settings);

            _memoryCache.Remove(MEMORY_KEY);
            // The caller's object becomes the cached instance.
            _memoryCache.Set(MEMORY_KEY, allSettings);

            // Audits are written after the save and while the lock is still held.
            AddAudits(changedParameters);
        }
    }

    /// <summary>
    /// Turns a metadata entry into the string that is stored, by its Type. A "number" must be at
    /// least Min (required) and, if set, at most Max; with Min "6" and Max "64", a value of 5 or 65
    /// throws. A "string" is trimmed, the trimmed text is written back to Value, and its length is
    /// checked against Min and Max. A "select" stores the selected option's value, or null if no
    /// option is selected. Any other type is stored as it is.
    /// </summary>
    private string? ValidateNewValue(SettingMetadata meta)
    {

        switch (meta.Type)
        {
            case "select":
                var selectedOption = meta.GetSelectedOption();
                if (selectedOption == null) return null;
                return selectedOption.Value;
            case "password":
                // Encrypts whatever Value holds, including null or empty; UpdateSettings then
                // treats an empty result as no change.
                return _credentialsService.EncryptCredential(meta.Value);
            case "number":
                var val = meta.GetValue<int>();
                var min = int.Parse(meta.Min.NotNull());

                if (val<min) throw new Exception("Invalid value for Type: " + meta.Type);
                if (meta.Max != null)
                {
                    var max = int.Parse(meta.Max);
                    if (val > max) throw new Exception("Invalid value for Type: " + meta.Type);
                }
                return val.ToString();

            case "string":
                var value = (meta.Value ?? string.Empty).Trim();
                meta.Value = value;
                var valueLength = value.Length;
                
                if (meta.Min != null)
                {
                    var minLength = int.Parse(meta.Min);
                    if (valueLength < minLength) throw new Exception("Invalid value for Type: " + meta.Type);
                }
                if (meta.Max != null)
                {
                    var maxLength = int.Parse(meta.Max);
                    if (valueLength > maxLength) throw new Exception("Invalid value for Type: " + meta.Type);
                }
                return meta.Value;
            default:
                return meta.Value;
        }
    }

    /// <summary>
    /// Writes one security audit record for each group name carried in Value; an empty list writes
    /// nothing.
    /// </summary>
    private void AddAudits(List<ChangedParameterRecord> changedParameters)
    {
        if (changedParameters.Count <= 0) return;
        var changedParametersGrouped = changedParameters.GroupBy(p => p.Value);
        foreach (var changedParameter in changedParametersGrouped)
        {
            try
            {
                // For adlogin, SSOEnabled versus SSODisabled depends only on the first changed
                // record of the group having the new value "true". Groups with no case, such as
                // backgroundprocess and useful, throw here; the catch below swallows that, so
                // those groups get no record.
                SecurityLoggableAction loggableAction = Enum.Parse<SettingsGroup>(changedParameter.Key) switch
                {
                    SettingsGroup.passwordpolicy => SecurityLoggableAction.PasswordPolicySet,
                    SettingsGroup.securitylogs => SecurityLoggableAction.LogsLifetimeSet,
                    SettingsGroup.adlogin => changedParameter.First().NewValue == "true" ? SecurityLoggableAction.SSOEnabled : SecurityLoggableAction.SSODisabled,
                    SettingsGroup.cartography => SecurityLoggableAction.MapsURLSet,
                    SettingsGroup.failedaccess => SecurityLoggableAction.FailedLoginRestrictionSettingsSet,
                    SettingsGroup.tokenlifetime => SecurityLoggableAction.TokenSettingsSet,
                    SettingsGroup.gpt => SecurityLoggableAction.ChatGptSettingsSet,
                    SettingsGroup.smtp => SecurityLoggableAction.SmtpSettingsSet,
                    SettingsGroup.loadwindowsize => SecurityLoggableAction.LoadWindowSizeSettingsSet,
                    SettingsGroup.loginpage => SecurityLoggableAction.LoginPageSettingsSet,
                    _ => throw new Exception($"Logging for settings key '{changedParameter.Key}' is not implemented")
                };

                var group = Enum.Parse<SettingsGroup>(changedParameter.Key);
                
                // Changes to adlogin and cartography are logged at Error importance, and every
                // other group at Warn.
                var importance = group switch
                {
                    SettingsGroup.adlogin or SettingsGroup.cartography => ImportanceLevel.Error,
                    _ => ImportanceLevel.Warn
                };

                // Clears the group name on the records in place; it is passed separately as the
                // operation object's name.
                var changedParametersWithoutValues =
                    changedParameter.ToList()
                    .Select(data => { data.Value = null;return data;}).ToList();

                _auditService.AddSecurityAuditRecordAsync(loggableAction, importance, nameof(Settings),
                    operationObjectName: changedParameter.Key, operationObjectAddress: null,
                    changedParametersData: changedParametersWithoutValues, operationResult: "Success", message: null).GetSynchronousResult();
            }
            catch
            {
                //logger can not write to db if logger itself caused the error.
            }
        }
    }

    /// <summary>
    /// The cached SMTP group has its password cleared, so the encrypted value is read from the
    /// database and decrypted here. If decryption throws, the value read from the database is
    /// passed on unchanged; if there is no row, Password is null.
    /// </summary>
    public IMailSettings GetMailSettings()
    {
        SMTPSettings smtpSettings = GetSettingsByGroup<SMTPSettings>();
        string? encPassword = _db.Settings.FirstOrDefault(p=> p.Group == SettingsGroup.smtp && p.Key == "password")?.Value;
        try
        {
            encPassword = _credentialsService.DecryptCredential(encPassword);
        }
        catch (Exception)
        {
            //do nothing;
        }

        // Port is converted to an int, and the SSL, TLS and certificate flags to bools, through
        // GetValue.
        return new MailSettings
        {
            Server = smtpSettings.Server.Value,
            Port = smtpSettings.Port.GetValue<int>(),
            From = new MailCorrespondent(smtpSettings.FromName.Value, smtpSettings.From.Value),
            Login = smtpSettings.Login.Value,
            Password = encPassword,

            UseSsl = smtpSettings.UseSSL.GetValue<bool>(),
            UseTls = smtpSettings.UseTLS.GetValue<bool>(),
            DisableCertificateValidation = smtpSettings.DisableSSLValidation.GetValue<bool>(),
        };

    }


}
