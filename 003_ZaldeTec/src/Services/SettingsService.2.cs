/*
 * Loads the application settings from the Settings table into one AllSettings object, keeps it in
 * IMemoryCache under a single key, serves it whole, by group type or by group enum, and writes it
 * back. InitSettings returns the cached object, or builds a new one that SetMetadataValues fills
 * from rows keyed "Group.Key". If any expected key has no row, SetMetadataValues calls
 * UpdateSettings to save the full set. UpdateSettings checks and encrypts values, replaces every
 * row, notifies the mediator, caches the new object and writes security audit records for each
 * changed group. GetMailSettings turns the SMTP group into mail settings, reading the password
 * from the table.
 */
using System.Linq;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Settings;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Enums;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using ZaldeTec.DatabaseContext;


namespace ZaldeTec.Services
{
    public sealed class SettingsService : ISettingsService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ICredentialsService _credentialsService;
        private readonly IAuditService _auditService;
        private readonly ISettingsMediator _settingsMediator;

        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// The whole AllSettings object is stored under this one key; SetMetadataValues and
        /// UpdateSettings both replace it here.
        /// </summary>
        private const string MEMORY_KEY = "AllSettingsMemoryKey";

        public SettingsService(
            ZaldeTecDatabaseContext db,
            ICredentialsService credentialsService,
            IAuditService auditService,
            ISettingsMediator settingsMediator,
            IMemoryCache memoryCache)
        {
            _db = db;
            _credentialsService = credentialsService;
            _auditService = auditService;
            _settingsMediator = settingsMediator;
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// A cache hit returns at once; on a miss, SetMetadataValues fills the new object from the
        /// database and also caches it, so the next call hits.
        /// </summary>
        private AllSettings InitSettings()
        {
            _memoryCache.TryGetValue<AllSettings>(MEMORY_KEY, out var result);

            if (result != null)
            {
                return result;
            }

            result = new AllSettings();
            
            SetMetadataValues(result);
            return result;
        }

        private void SetMetadataValues(AllSettings allSettings)
        {
            // Rows are flattened so their keys match the metadata keys, e.g. group SMTP and key
            // "port" become "SMTP.port"; ToDictionary throws if two rows share a group and key.
            var data = _db.Settings.ToDictionary(p => p.Group + "." + p.Key, p => p.Value);
            var missingParameter = false;
            foreach (var settingMetadata in allSettings.GetSettingsGroupMetadatas())
            {
                if (!data.ContainsKey(settingMetadata.Key))
                {
                    // A key with no row keeps the default value from the new AllSettings; the flag
                    // makes the full set be saved below.
                    missingParameter = true;
                    continue;
                }

                // For option lists, IsSelected is the lowercase string "true" or "false", set by a
                // case-insensitive match against the stored value, e.g. stored "Medium" selects
                // the option whose Value is "medium".
                if (settingMetadata.Options != null && settingMetadata.Options.Count > 0)
                {
                    foreach (var option in settingMetadata.Options)
                    {
                        option.IsSelected = string.Equals(option.Value, data[settingMetadata.Key],
                            StringComparison.OrdinalIgnoreCase)
                            .ToString().ToLower();
                    }
                }
                else
                {
                    // Password metadata is set to null, so the cached settings never carry the
                    // stored encrypted password; GetMailSettings reads it from the table instead.
                    settingMetadata.Value = settingMetadata.Type != "password" ? data[settingMetadata.Key] : (string) null;
                }
            }

            // Caching before UpdateSettings matters: UpdateSettings calls InitSettings, which now
            // hits the cache instead of coming back here and recursing.
            _memoryCache.Remove(MEMORY_KEY);
            _memoryCache.Set<AllSettings>(MEMORY_KEY, allSettings);

            if (missingParameter)
            {
                UpdateSettings(allSettings);
            }
        }

        /// <summary>
        /// Reads one row straight from the database, bypassing the cache, so a password comes back
        /// in its stored encrypted form. No row gives NotFound; any exception, including one from
        /// SingleOrDefaultAsync when several rows match, becomes an Error result.
        /// </summary>
        public async Task<IOperationResult<string>> GetRawSettingValueAsync(SettingsGroup group, string key, CancellationToken cToken = default(CancellationToken))
        {
            try
            {
                Settings entity = await this._db.Settings.SingleOrDefaultAsync(s => s.Group == group && s.Key == key, cToken);
                return entity == null
                    ? (IOperationResult<string>) OperationResult.NotFound<string>((string) null)
                    : (IOperationResult<string>) OperationResult.Success<string>(entity.Value);
            }
            catch (Exception ex)
            {
                return (IOperationResult<string>) OperationResult.Error<string>(ex);
            }
        }

        public AllSettings GetAllSettings()
        {
            return this.InitSettings();
        }

        /// <summary>
        /// Dispatches on the runtime type of a new T, which is why T needs a parameterless
        /// constructor; that instance is discarded, and the group's cached Settings object is
        /// returned, e.g. SMTPSettings gives allSettings.SMTP.Settings. Types not listed throw.
        /// </summary>
        public T GetSettingsByGroup<T>() where T : class, ISettingsGroupMetadata, new ()
        {
            var allSettings = this.InitSettings();
            switch ((object) new T())
            {
                case PasswordPolicySettings _:
                    return allSettings.PasswordPolicy.Settings as T;
                case SecuritylogsSettings _:
                    return allSettings.SecurityLogs.Settings as T;
                case AdLoginSettings _:
                    return allSettings.AdLogin.Settings as T;
                case CartographySettings _:
                    return allSettings.Cartography.Settings as T;
                case FailedAccessSettings _:
                    return allSettings.FailedAccess.Settings as T;
                case TokenLifetimeSettings _:
                    return allSettings.TokenLifetime.Settings as T;
                case GPTSettings _:
                    return allSettings.GPT.Settings as T;
                case SMTPSettings _:
                    return allSettings.SMTP.Settings as T;
                case LoadWindowSizeSettings _:
                    return allSettings.LoadWindowSize.Settings as T;
                case LoginPageSettings _:
                    return allSettings.LoginPage.Settings as T;
                case BackgroundProcessSettings _:
                    return allSettings.BackgroundProcess.Settings as T;
                case UsefulSettings _:
                    return allSettings.Useful.Settings as T;
                default:
                    throw new Exception("Unknown settings group: " + typeof (T));
            }
        }

        /// <summary>
        /// The same lookup keyed by enum; SettingsGroup.Security maps to the PasswordPolicy group,
        /// and any value not listed throws.
        /// </summary>
        public ISettingsGroupMetadata GetSettingsByGroup(SettingsGroup settingsGroup)
        {
            var allSettings = this.InitSettings();
            switch (settingsGroup)
            {
                case SettingsGroup.Security:
                    return allSettings.PasswordPolicy.Settings;
                case SettingsGroup.Securitylogs:
                    return allSettings.SecurityLogs.Settings;
                case SettingsGroup.AdLogin:
                    return allSettings.AdLogin.Settings;
                case SettingsGroup.Cartography:
                    return allSettings.Cartography.Settings;
                case SettingsGroup.FailedAccess:
                    return allSettings.FailedAccess.Settings;
                case SettingsGroup.TokenLifetime:
                    return allSettings.TokenLifetime.Settings;
                case SettingsGroup.GPT:
                    return allSettings.GPT.Settings;
                case SettingsGroup.SMTP:
                    return allSettings.SMTP.Settings;
                case SettingsGroup.LoadWindowSize:
                    return allSettings.LoadWindowSize.Settings;
                case SettingsGroup.LoginPage:
                    return allSettings.LoginPage.Settings;
                case SettingsGroup.BackgroundProcess:
                    return allSettings.BackgroundProcess.Settings;
                case SettingsGroup.Useful:
                    return allSettings.Useful.Settings;
                default:
                    throw new Exception("Unknown settings group: settingsGroup");
            }
        }

        /// <summary>
        /// The lock on the cache instance lets only one caller into this block at a time. The call
        /// to InitSettings loads and caches the stored settings on a miss. Monitor locks are
        /// reentrant, so when that load calls back into UpdateSettings on the same thread, it does
        /// not deadlock.
        /// </summary>
        public void UpdateSettings(AllSettings allSettings)
        {
            var changedParameters = new List<ChangedParameterRecord>();
            lock (_memoryCache)
            {
                InitSettings();

                var newSettings = new List<Settings>();
                // Snapshot of the stored values, taken before any write, used to keep unchanged
                // passwords and to detect changes.
                var oldData = _db.Settings.ToDictionary(s => s.Group + "." + s.Key, s => s.Value);
                foreach (var meta in allSettings.GetSettingsGroupMetadatas())
                {
                    // meta.Key has the form "Group.Key": keySplit[0] must be a SettingsGroup name
                    // or Enum.Parse throws, and keySplit[1] becomes the row key.
                    var keySplit = meta.Key.Split('.');

                    // A number outside its range throws here, which ends the update before any row
                    // is deleted, since all database writes come after the loop.
                    var newValue = ValidateNewValue(meta);
                    var oldValue = oldData.GetValueOrDefault(meta.Key);
                    // A blank password keeps the stored encrypted value, so saving a form whose
                    // password field was loaded as null does not erase it.
                    if (meta.Type == "password" && string.IsNullOrEmpty(newValue))
                    {
                        newValue = oldValue;
                    }

                    newSettings.Add(new Settings
                    {
                        Group = Enum.Parse<SettingsGroup>(keySplit[0]),
                        Key = keySplit[1],
                        Value = newValue
                    });

                    // Plain string comparison; Value holds the group name, which AddAudits uses to
                    // group the records, and password values are logged only as "(encrypted)".
                    if (oldValue != newValue)
                    {
                        changedParameters.Add(new ChangedParameterRecord
                        {
                            ParameterName = keySplit[1],
                            OldValue = meta.Type == "password" ? "(encrypted)" : oldValue,
                            NewValue = meta.Type == "password" ? "(encrypted)" : newValue,
                            Value = keySplit[0]
                        });
                    }

                    if (meta.Type == "password")
                    {
                        // Cleared after its encrypted value is in newSettings, so the object
                        // cached below holds no password.
                        meta.Value = null;
                    }
                }

                // A full replace in one SaveChanges: every existing row is deleted and one row per
                // metadata entry is inserted, so rows with keys outside the metadata disappear.
                _db.Settings.RemoveRange(_db.Settings.ToList());
                _db.Settings.AddRange(newSettings);
                _db.SaveChanges();

                // Only the TokenLifetime group goes through the mediator; other consumers read the
                // cached object.
                _settingsMediator.Notify(allSettings.TokenLifetime.Settings);

                _memoryCache.Remove(MEMORY_KEY);
                // The caller's allSettings instance becomes the cached object.
                _memoryCache.Set(MEMORY_KEY, allSettings);
                AddAudits(changedParameters);
            }
        }

        /// <summary>
        /// Converts metadata into the string that is stored. select gives the selected option's
        /// Value, or null if none is selected; password gives the encrypted input. number is
        /// checked against Min, which must be parseable, and against Max when set, e.g. Min "1" and
        /// Max "60": 75 throws, 30 returns "30". Any other type is stored as is.
        /// </summary>
        private string? ValidateNewValue(SettingMetadata meta)
        {
            switch (meta.Type)
            {
                case "select":
                    var op = meta.GetSelectedOption();
                    return op == null ? null : op.Value;
                case "password":
                    return _credentialsService.EncryptCredential(meta.Value);
                case "number":
                {
                    var value = meta.GetValue<int>();
                    if (value < int.Parse(meta.Min))
                    {
                        throw new Exception($"Invalid value for Type: {meta.Type}");
                    }

                    if (meta.Max != null && value > int.Parse(meta.Max))
                    {
                        throw new Exception($"Invalid value for Type: {meta.Type}");
                    }

                    return value.ToString();
                }
                default:
                    return meta.Value;
            }
        }

        private void AddAudits(List<ChangedParameterRecord> changedParameters)
        {
            if (changedParameters.Count <= 0)
            {
                return;
            }

            // One audit record per group, keyed by group name; a failure in one group is swallowed
            // by the empty catch, so other groups still get logged and the caller is not affected.
            // Groups without a case, such as BackgroundProcess and Useful, throw into that catch
            // and get no audit.
            foreach (var changedParameterRecords in changedParameters.GroupBy(p => p.Value))
            {
                try
                {
                    SecurityLoggableAction actionType;
                    ImportanceLevel level;
                    List<ChangedParameterRecord> parameters;
                    switch (Enum.Parse<SettingsGroup>(changedParameterRecords.Key))
                    {
                        case SettingsGroup.Security:
                            actionType = SecurityLoggableAction.ChangedPasswordPolicy;
                            break;
                        case SettingsGroup.Securitylogs:
                            actionType = SecurityLoggableAction.ChangedSecurityLogsSettings;
                            break;
                        case SettingsGroup.AdLogin:
                            // The AdLogin action is picked from the first changed record of the
                            // group, enabled only when its NewValue is exactly "true".
                            actionType = changedParameterRecords.First().NewValue == "true" ? SecurityLoggableAction.LoginDomainEnabled : SecurityLoggableAction.LoginDomainDisabled;
                            break;
                        case SettingsGroup.Cartography:
                            actionType = SecurityLoggableAction.ChangedPinSettings;
                            break;
                        case SettingsGroup.FailedAccess:
                            actionType = SecurityLoggableAction.ChangedFailedAccessSettings;
                            break;
                        case SettingsGroup.TokenLifetime:
                            actionType = SecurityLoggableAction.ChangedTokenLifetimeSettings;
                            break;
                        case SettingsGroup.GPT:
                            actionType = SecurityLoggableAction.ChangedGPTSettings;
                            break;
                        case SettingsGroup.SMTP:
                            actionType = SecurityLoggableAction.ChangedSmtpSettings;
                            break;
                        case SettingsGroup.LoadWindowSize:
                            actionType = SecurityLoggableAction.ChangedLoadWindowSizeSettings;
                            break;
                        case SettingsGroup.LoginPage:
                            actionType = SecurityLoggableAction.ChangedLoginPageSettings;
                            break;
                        default:
                            throw new Exception("Logging for settings key '" + changedParameterRecords.Key + "' is not implemented");
                    }
                    // AdLogin and Cartography changes are logged as High importance; every other
                    // group is Low.
                    switch (Enum.Parse<SettingsGroup>(changedParameterRecords.Key))
                    {
                        case SettingsGroup.AdLogin:
                        case SettingsGroup.Cartography:
                            level = ImportanceLevel.High;
                            break;
                        default:
                            level = ImportanceLevel.Low;
                            break;
                    }

                    // Value is cleared on each record, changing the records themselves, since the
                    // group name is already passed as valueName.
                    parameters = changedParameterRecords.ToList()
                        .Select(data =>
                        {
                            data.Value = null;
                            return data;
                        }).ToList();
                    // The async audit call is consumed through GetSynchronousResult because this
                    // method is synchronous.
                    _auditService.AddSecurityAuditRecordAsync
                    (
                        actionType: actionType,
                        importance: level,
                        parameter: "Settings",
                        parentId: null,
                        valueName: changedParameterRecords.Key,
                        changedParameters: parameters,
                        executionResult:"Success",
                        Contents: "Application settings was updated"
                    ).GetSynchronousResult();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The server, port, sender and flags come from the cached SMTP group. The password is read
        /// from the table under key "password", because the cached password metadata is always
        /// null.
        /// </summary>
        public IMailSettings GetMailSettings()
        {
            var settings = this.GetSettingsByGroup<SMTPSettings>();
            var dbPassword = this._db.Settings.Where<Settings>((Expression<Func<Settings, bool>>) (p => p.Group == SettingsGroup.SMTP && p.Key== "password"))
                .FirstOrDefault()?.Value;
            try
            {
                // A decryption failure is ignored, so the raw stored value is used; with no row,
                // the password stays null.
                dbPassword = this._credentialsService.DecryptCredential(dbPassword);
            }
            catch (Exception)
            {
            }

            return (IMailSettings) new MailSettings()
            {
                Server = settings.Server.Value,
                Port = settings.Port.GetValue<int>(),
                From = (ICorrespondent) new MailCorrespondent(settings.FromName.Value, settings.From.Value),
                Login = settings.Login.Value,
                Password = dbPassword,
                UseSsl = settings.UseSSL.GetValue<bool>(),
                UseTls = settings.UseTLS.GetValue<bool>(),
                DisableCertificateValidation = settings.DisableSSLValidation.GetValue<bool>()
            };
        }
    }
}
