/*
 * Brings the application database to a ready state at startup through one public call, Initialize,
 * which runs a fixed sequence of steps against ZaldeTecDatabaseContext and the Identity managers.
 * The steps apply migrations, seed one-time rows (credential key info, BI license config, default
 * rules, admin user, group and directories), and reconcile data-warehouse data sources with
 * DatabaseSettings. They also record appsettings.json differences for the audit log, attach a free
 * user license to "admin" when it has none, and re-register LDAP import cron jobs. Every step
 * except Initialize is private and depends on the one before it having run. Dispose releases the
 * injected contexts and managers, so an instance is meant for a single initialization run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.DbContext.DataProtection;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.UserAuth;
using QLicenseCore;
using Group = ZaldeTec.Database.Entities.Group;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.DatabaseContext
{
    /// <summary>
    /// Runs the startup initialization sequence and owns, for disposal, the database contexts and
    /// Identity managers it receives.
    /// </summary>
    public class DbInitializer : IDisposable
    {
        private readonly ZaldeTecDatabaseContext _zaldeTecDbContext;
        private readonly UserManager<ZaldeTecUser> _userManager;
        private readonly DataProtectionKeysDbContext _dataProtectionKeysDbContext;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly ICredentialsService _credentialsService;
        private readonly ILogger<DbInitializer> _logger;
        private readonly IStringLocalizer<DbInitializer> _localizer;
        private readonly IConfiguration _configuration;
        private readonly DatabaseSettings _databaseSettings;
        private readonly IAuditService _auditService;
        private readonly ISecurityRuleService _securityRuleService;
        private readonly IUserMediator _userMediator;
        private readonly ILicensesService _licensesService;
        private readonly ILdapCronSettingsService _ldapCronSettingsService;
        private readonly IImportUserService _importUserService;
        private readonly LdapSettings _ldapSettings;

        /// <summary>
        /// Set by Dispose(bool) so that repeated Dispose calls do nothing the second time.
        /// </summary>
        private bool _disposed;

        public DbInitializer(ZaldeTecDatabaseContext zaldeTecDbContext, DataProtectionKeysDbContext dataProtectionKeysDbContext, UserManager<ZaldeTecUser> userManager, RoleManager<IdentityRole> roleManager, ICredentialsService credentialsService,
            ILogger<DbInitializer> logger, IStringLocalizer<DbInitializer> localizer, IConfiguration configuration, IOptions<DatabaseSettings> databaseSettings, IAuditService auditService,
            ISecurityRuleService securityRuleService, IUserMediator userMediator, ILicensesService licensesService, ILdapCronSettingsService ldapCronSettingsService, IImportUserService importUserService,
            IOptions<LdapSettings> ldapSettings)
        {
            _zaldeTecDbContext = zaldeTecDbContext;
            _dataProtectionKeysDbContext = dataProtectionKeysDbContext;
            _userManager = userManager;
            _roleManager = roleManager;
            _credentialsService = credentialsService;
            _logger = logger;
            _localizer = localizer;
            // Options values are read once here; changes to the bound settings after construction
            // are not seen by this instance.
            _databaseSettings = databaseSettings.Value;
            _configuration = configuration;
            _auditService = auditService;
            _securityRuleService = securityRuleService;
            _userMediator = userMediator;
            _licensesService = licensesService;
            _ldapCronSettingsService = ldapCronSettingsService;
            _importUserService = importUserService;
            _ldapSettings = ldapSettings.Value;
        }

        public void Initialize()
        {
            // Migrations must come first because every later step queries or writes tables that
            // the migrations create. Credential key info is created before CreateDefaultDataSource
            // and CheckConfigurationChanges, which call EncryptCredential. Security rules come
            // before the default user because both steps run only while the user table is empty,
            // so swapping them would skip the rules on a fresh database.
            ApplyEntityFrameworkMigrations();
            CreateCredentialInfo();
            CreateBiLicenseConfig(); 
            CreateDefaultDataSource();
            CreateDefaultSecurityRules();
            CreateDefaultUser();
            CheckConfigurationChanges();
            RestoreAdminLicenseReference();
            UpdateImportUsersJobs();
        }

        /// <summary>
        /// Rebuilds the LDAP import jobs from the UserConnectors table so that the scheduler
        /// matches the stored connector settings on every start.
        /// </summary>
        private void UpdateImportUsersJobs()
        {
            // Projects only the four columns the loop reads instead of loading whole connector
            // entities.
            var connectors = _zaldeTecDbContext.UserConnectors
                .Select(uc => new
                {
                    uc.Id, 
                    uc.IsEnabled, 
                    uc.Type, 
                    uc.LoadScheduler
                })
                .ToList();

            foreach (var uc in connectors)
            {
                // Same id format as ScheduleLdapUserImportJob, so the job removed here is the one
                // that call would replace. Connectors of other types are skipped entirely.
                var jobId = $"job_connector_id_{uc.Id}";
                if (uc.Type == UserConnectorType.Ldap)
                {
                    // The job is removed first in all LDAP cases, so a connector that is disabled,
                    // or has no scheduler or a disabled one, is left with no job. Only fully
                    // enabled ones are added back.
                    _ldapCronSettingsService.RemoveIfExistCronJob(jobId);
                    if (uc.IsEnabled
                        && uc.LoadScheduler != null
                        && uc.LoadScheduler.IsEnabled)
                    {   
                        // The IOperationResult returned is not examined here.
                        ScheduleLdapUserImportJob(uc.Id, uc.LoadScheduler.Expression, uc.LoadScheduler.TimeZone);
                    }
                }
            }
        }

        /// <summary>
        /// Registers or replaces the cron job for one connector under the id
        /// "job_connector_id_{connectorId}". For example, connector 7 gets "job_connector_id_7".
        /// LdapSettings.IsNotConcurrent picks which import method the job calls. Both versions pass
        /// CancellationToken.None, so a running import is not cancelled through this token.
        /// </summary>
        private IOperationResult ScheduleLdapUserImportJob(int connectorId, string expression, string timeZone)
        {
            var jobId = $"job_connector_id_{connectorId}";
            return _ldapSettings.IsNotConcurrent
                ? _ldapCronSettingsService.AddOrUpdateCronJob(jobId, () =>
                        _importUserService.ImportLdapUserConcurrentDisabledAsync(connectorId, CancellationToken.None),
                    expression: expression, timeZone: timeZone, isEnabled: true)
                : _ldapCronSettingsService.AddOrUpdateCronJob(jobId, () =>
                        _importUserService.ImportLdapUserAsync(connectorId, CancellationToken.None),
                    expression: expression, timeZone: timeZone, isEnabled: true);
        }


        private void ApplyEntityFrameworkMigrations()
        {
            // Main-context migration runs inside a using scope from GetCommandTimeoutContext(0),
            // which is disposed as soon as Migrate returns. The data-protection keys context is
            // migrated afterwards without that scope.
            using (_zaldeTecDbContext.GetCommandTimeoutContext(0))
            {
                _zaldeTecDbContext.Database.Migrate();
            }

            _dataProtectionKeysDbContext.Database.Migrate();
        }

        private void CreateCredentialInfo()
        {
            // Seeds key info only when the table is empty, so later starts keep the existing
            // entry.
            if (!_zaldeTecDbContext.CredentialInfos.Any())
            {
                _credentialsService.AddKeyInfo();
            }
        }

        private void CreateBiLicenseConfig()
        {
            // Creates the single BI license config once. Any existing row, whatever its content,
            // stops a new one being added.
            if (!_zaldeTecDbContext.BILicenseConfigs.Any())
            {
                var license = new BILicenseConfig
                {
                    LicenseUID = Guid.NewGuid().ToString().Substring(0, 32)
                };

                _zaldeTecDbContext.BILicenseConfigs.Add(license);
                _zaldeTecDbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Reconciles the DWH-category data sources with DatabaseSettings.DataWarehouse. It uses
        /// the count already stored: 0 creates, 1 or 2 rewrites, and more throws. Any exception,
        /// including the one for more than two sources and failures in SaveChanges, is caught and
        /// logged, so initialization goes on with the next step.
        /// </summary>
        private void CreateDefaultDataSource()
        {
            try
            {
                var dwh = _databaseSettings.DataWarehouse;
                var connectionString = _databaseSettings.GetDataWarehouseConnectionString();
                var dataSourceType = _databaseSettings.GetDataWarehouseSourceType();
                var useKerberos = dwh.UseKerberos.ToString();
                var spn = dwh.SPN;
                // Parameters are included because the update cases replace each source's
                // Parameters collection wholesale.
                var dwhDataSources = _zaldeTecDbContext.DataSources.Include(s => s.Parameters).Where(s => s.Category == DataSourceCategory.DWH).ToList();

                // The stored ConnectionString parameter holds the encrypted form. The same
                // encrypted value is reused for every source built below.
                connectionString = _credentialsService.EncryptCredential(connectionString);

                switch (dwhDataSources.Count)
                {
                    case 0:
                        // Adds the read-write "All" source, plus a read-only "Views" source when
                        // Views is configured.
                        _zaldeTecDbContext.AddRange(CreateDefaultDwh(connectionString, dataSourceType, useKerberos, spn));
                        break;
                    case 1:
                        // With a single source, it is treated as the "All" source whatever its
                        // current AccessDataType. It is forced to ReadAndWrite, and its parameters
                        // are replaced with the four standard ones.
                        var dwhDataSource = dwhDataSources[0];
                        var parameters = new List<DataSourceParameter>
                        {
                            new() {Name = "ConnectionString", Value = connectionString},
                            new() {Name = "ViewsSchemeName", Value = _databaseSettings.DataWarehouse.Sources.All.SchemaName},
                            new() {Name = "UseKerberos", Value = useKerberos},
                            new() {Name = "SPN", Value = spn}
                        };

                        dwhDataSource.Name = _databaseSettings.DataWarehouse.Sources.All.Alias;
                        dwhDataSource.Parameters = parameters;
                        dwhDataSource.AccessDataType = AccessDataType.ReadAndWrite;
                        dwhDataSource.DataSourceType = dataSourceType;
                        SetSystemDwhDatasetCreationRestriction(dwhDataSource);

                        _zaldeTecDbContext.DataSources.Update(dwhDataSource);
                        // A Views section added to the configuration after the first run produces
                        // the second, read-only source here. The next start then takes the
                        // two-source path.
                        if (_databaseSettings.DataWarehouse.Sources.Views != null)
                        {
                            dwhDataSource = CreateViewDwh(connectionString, dataSourceType, useKerberos, spn);
                            _zaldeTecDbContext.Add(dwhDataSource);
                        }

        
                        break;
                    case 2:
                        // With two sources, the Read one is the views source and the other is the
                        // "All" source. Each is renamed, re-parameterized and re-typed from the
                        // current settings, but its AccessDataType is left as stored.
                        foreach (var source in dwhDataSources)
                        {
                            string alias;
                            string schemaName; 
                            DataSourceParameter? newParameter = null;
                            if (source.AccessDataType == AccessDataType.Read)
                            {
                                if (_databaseSettings.DataWarehouse.Sources.Views != null)
                                {
                                    schemaName = _databaseSettings.DataWarehouse.Sources.Views.SchemaName;
                                    alias = _databaseSettings.DataWarehouse.Sources.Views.Alias;
                                    var exclude = _databaseSettings.DataWarehouse.Sources.Views.Exclude;
                                    // The exclude list becomes one comma-joined value, e.g.
                                    // ["stage","tmp"] gives "stage,tmp". Trim only affects the
                                    // ends of the joined string, not spaces around each item.
                                    if(exclude != null && exclude.Count > 0)
                                        newParameter= new DataSourceParameter
                                        {
                                            Name = "ExcludeViewsSchemesName",
                                            Value = string.Join(',', _databaseSettings.DataWarehouse.Sources.Views.Exclude).Trim()
                                        };
                                }
                                else
                                {
                                    // If Views has been removed from the configuration, the stored
                                    // read-only source is deleted when SaveChanges runs, and the
                                    // loop moves on.
                                    _zaldeTecDbContext.Remove(source);
                                    continue;
                                }
                                
                            }
                            else
                            {
                                schemaName = _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                                alias = _databaseSettings.DataWarehouse.Sources.All.Alias;
                            }

                            parameters = new List<DataSourceParameter>
                            {
                                new() {Name = "ConnectionString", Value = connectionString},
                                new() {Name = "ViewsSchemeName", Value = schemaName},
                                new() {Name = "UseKerberos", Value = useKerberos},
                                new() {Name = "SPN", Value = spn},
                            };


                            if (newParameter != null)
                            {
                                parameters.Add(newParameter);
                            }

                            source.Name = alias;
                            source.Parameters = parameters;
                            source.DataSourceType = dataSourceType;
                            SetSystemDwhDatasetCreationRestriction(source);
                            

                            _zaldeTecDbContext.DataSources.Update(source);
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Not supported more 2 dwh");
                }

                // One SaveChanges commits whichever branch ran. If it throws, the catch below logs
                // the error and nothing from this step is committed.
                _zaldeTecDbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occured while initializing database");
            }
        }

        /// <summary>
        /// Builds the sources for an empty DWH set. The first is always the read-write "All"
        /// source, and the second, read-only "Views" source is added only when Views is configured,
        /// so the result has one or two items.
        /// </summary>
        private IEnumerable<DataSource> CreateDefaultDwh(string connectionString, DataSourceType dataSourceType, string useKerberos, string spn)
        {
            var dataSources = new List<DataSource>();
            var parameters = new List<DataSourceParameter>
            {
                new() {Name = "ConnectionString", Value = connectionString},
                new() {Name = "ViewsSchemeName", Value = _databaseSettings.DataWarehouse.Sources.All.SchemaName},
                new() {Name = "UseKerberos", Value = useKerberos},
                new() {Name = "SPN", Value = spn}
            };

            var dataSource = new DataSource
            {
                Name = _databaseSettings.DataWarehouse.Sources.All.Alias,
                DataSourceType = dataSourceType,
                Category = DataSourceCategory.DWH,
                AccessDataType = AccessDataType.ReadAndWrite,
                Parameters = parameters,
                DatasetCreationRestrictionType = DatasetCreationRestriction.Prohibited,
            };

            // For a ReadAndWrite source this sets the same Prohibited value as the initializer, so
            // the result matches either way.
            SetSystemDwhDatasetCreationRestriction(dataSource);
            dataSources.Add(dataSource);

            if (_databaseSettings.DataWarehouse.Sources.Views != null)
            {
                dataSource = CreateViewDwh(connectionString, dataSourceType, useKerberos, spn);
                dataSources.Add(dataSource);
            }

            return dataSources;
        }

        /// <summary>
        /// Builds the read-only views source. Views must be non-null, and every caller checks that
        /// before calling. ExcludeViewsSchemesName is added only for a non-empty exclude list, so a
        /// source without exclusions has four parameters and one with exclusions has five.
        /// </summary>
        private DataSource CreateViewDwh(string connectionString, DataSourceType dataSourceType, string useKerberos, string spn)
        {
             var parameters = new List<DataSourceParameter>
            {
                new() {Name = "ConnectionString", Value = connectionString},
                new() {Name = "ViewsSchemeName", Value = _databaseSettings.DataWarehouse.Sources.Views!.SchemaName},
                new() {Name = "UseKerberos", Value = useKerberos},
                new() {Name = "SPN", Value = spn}
            };
            
            if(_databaseSettings.DataWarehouse.Sources.Views.Exclude != null && _databaseSettings.DataWarehouse.Sources.Views.Exclude.Count > 0)
                parameters.Add(new DataSourceParameter
                {
                    Name = "ExcludeViewsSchemesName",
                    Value = string.Join(',', _databaseSettings.DataWarehouse.Sources.Views.Exclude).Trim()
                });
            
            var dataSource = new DataSource
            {
                Name = _databaseSettings.DataWarehouse.Sources.Views.Alias,
                DataSourceType = dataSourceType,
                Category = DataSourceCategory.DWH,
                AccessDataType = AccessDataType.Read,
                Parameters = parameters,
                DatasetCreationRestrictionType = DatasetCreationRestriction.Prohibited
            };

            // Replaces the Prohibited set in the initializer with the value mapped from the
            // configured Views ConnectionMode.
            SetSystemDwhDatasetCreationRestriction(dataSource);

            return dataSource;
        }

        private DatasetCreationRestriction GetViewDatasetCreationRestriction()
        {
            // A missing Views section falls back to the Direct mode before mapping, so this never
            // passes null to the mapper.
            return DataWarehouseViewConnectionModeMapper.ToDatasetCreationRestriction(
                _databaseSettings.DataWarehouse.Sources.Views?.ConnectionMode ?? DataWarehouseViewConnectionMode.Direct);
        }

        /// <summary>
        /// Sets the dataset-creation restriction of a DWH source from its access type. Read sources
        /// get the value mapped from the Views connection mode, and ReadAndWrite sources are always
        /// Prohibited. Any other access type keeps its current value. Null or non-DWH sources are
        /// left untouched.
        /// </summary>
        private void SetSystemDwhDatasetCreationRestriction(DataSource? dataSource)
        {
            if (dataSource?.Category != DataSourceCategory.DWH)
                return;

            dataSource!.DatasetCreationRestrictionType = dataSource.AccessDataType switch
            {
                AccessDataType.Read => GetViewDatasetCreationRestriction(),
                AccessDataType.ReadAndWrite => DatasetCreationRestriction.Prohibited,
                _ => dataSource.DatasetCreationRestrictionType
            };
        }

        /// <summary>
        /// Seeds the first account only while no users exist at all. It creates the "Admin" role,
        /// the "admin" user, a localized default group, a shared directory and a personal directory
        /// owned by that user. Exceptions are logged and not rethrown, so a failure part way leaves
        /// whatever was already saved.
        /// </summary>
        private void CreateDefaultUser()
        {
            try
            {
                if (!_userManager.Users.Any())
                {
                    // The async Identity calls in this method are blocked on with Wait, Result or
                    // GetSynchronousResult because Initialize is synchronous.
                    _roleManager.CreateAsync(new IdentityRole("Admin")).Wait();

                    const string password = "Admin1Default@";

                    var defaultUser = new ZaldeTecUser
                    {
                        UserName = "admin",
                        DisplayName = "admin",
                        Email = "admin@admin.ru",
                        EmailConfirmed = true,
                        IsActive = true
                    };

                    var result = _userManager.CreateAsync(defaultUser, password).Result;

                    // The audit entry and the mediator notification run before the success check,
                    // so they happen whether or not CreateAsync succeeded.
                    _auditService.AddUserAuditLogs(defaultUser, ChangeType.Added);
                    _userMediator.Notify(defaultUser, ChangeType.Added, isNeedAllRules: false, CancellationToken.None).GetSynchronousResult();

                    // The password-change-required claim and the Admin role are applied only when
                    // the user was actually created.
                    if (result.Succeeded)
                    {
                        var userClaimLogic = new UserClaimsHelper(_userManager, defaultUser);
                        userClaimLogic.AddPassChangeRequiredClaim(true).GetSynchronousResult();

                        var roleResult = _userManager.AddToRoleAsync(defaultUser, "Admin").Result;
                    }

                    var defaultGroup = new Group
                    {
                        Name = _localizer["DefaultGroupName"].ToString(),
                        Description = _localizer["DefaultGroupDescription"].ToString(),
                        DirectoryGroups = new List<DirectoryGroup>(),
                        ApplicationGroups = new List<ApplicationGroup>()
                    };

                    // The group is saved on its own, before the directories are built.
                    _zaldeTecDbContext.Groups.Add(defaultGroup);
                    _zaldeTecDbContext.SaveChanges();

                    var systemDirectory = new Directory
                    {
                        Name = _localizer["DefaultDirectoryName"].ToString(),
                        DirectoryType = DirectoryType.Shared
                    };

                    var personalDirectory = new Directory
                    {
                        Name = $"Personal_{Guid.NewGuid()}",
                        DirectoryType = DirectoryType.Personal,
                        OwnerId = defaultUser.Id
                    };

                    _zaldeTecDbContext.Directories.Add(systemDirectory);
                    _zaldeTecDbContext.Directories.Add(personalDirectory);
                    _zaldeTecDbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occured while initializing database");
            }
        }

        /// <summary>
        /// Compares each flattened key of the appsettings.json provider (for example "Section:Key")
        /// with the ConfigurationSettings table. New keys are added and changed values are updated,
        /// and one security audit record lists all differences. Keys that disappear from the file
        /// are not removed from the table. The adds and updates are only tracked by the context
        /// here; they are written with the next SaveChanges on the same context.
        /// </summary>
        private void CheckConfigurationChanges()
        {
            var configs = _zaldeTecDbContext.ConfigurationSettings.ToArray();
            var changedParameters = new List<ChangedParameterRecord>();

            // Runs only when the injected configuration is a ConfigurationRoot. It looks only at
            // the JSON provider whose source path is exactly "appsettings.json", so
            // environment-specific JSON files and other providers are ignored.
            if (_configuration is ConfigurationRoot configurationRoot)
            {
                var jsonProvider = configurationRoot.Providers.FirstOrDefault(x =>
                        x is Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider provider
                        && provider.Source is { } fileConfiguration && fileConfiguration.Path == "appsettings.json")
                    as Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider;

                if (jsonProvider != null)
                {
                    // Data is a non-public property of the provider, so it is read by reflection.
                    // If the property or its value is not found, data is null, no keys are
                    // compared, and no audit record is written.
                    var field = jsonProvider.GetType().GetProperty("Data",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    var data = (Dictionary<string, string>?)field?.GetValue(jsonProvider);

                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            var config = configs.FirstOrDefault(f =>
                            {
                                return f.Key == item.Key;
                            });

                            if (config == null)
                            {
                                _zaldeTecDbContext.ConfigurationSettings.Add(new ConfigurationSetting { Key = item.Key, Value = item.Value });

                                var value = item.Value;
                                // For keys whose name contains "Connection" (case-sensitive), the
                                // regex matches the text after "Password=" up to the next ;, quote
                                // or end of string. The match is replaced with the encryption of
                                // the whole value. For example, "Server=s;Password=p;" becomes
                                // "Server=s;Password=" + EncryptCredential("Server=s;Password=p;")
                                // + ";". Only the audit copy is changed this way; the table stores
                                // item.Value as is.
                                if (item.Key.Contains("Connection"))
                                {
                                    var regex = new Regex("(?<=Password=).+?(?=(;|'|\"|$))", RegexOptions.IgnoreCase);
                                    value = regex.Replace(value, _credentialsService.EncryptCredential(value));
                                }
                                
                                changedParameters.Add(new ChangedParameterRecord
                                {
                                    ParameterName = item.Key,
                                    OldValue = null,
                                    NewValue = value

                                });
                            }
                            else if (config!.Value != item.Value)
                            {
                                var newValue = item.Value;
                                var oldValue = config.Value;

                                if (item.Key.Contains("Connection"))
                                {
                                    var regex = new Regex("(?<=Password=).+?(?=(;|'|\"|$))", RegexOptions.IgnoreCase);
                                    oldValue = regex.Replace(oldValue, _credentialsService.EncryptCredential(oldValue));
                                    newValue = regex.Replace(newValue, _credentialsService.EncryptCredential(newValue));
                                }
                                
                                changedParameters.Add(new ChangedParameterRecord
                                {
                                    ParameterName = item.Key,
                                    OldValue = oldValue,
                                    NewValue = newValue
                                });
                                
                                // The stored setting takes the new, unmasked value so that the
                                // next start compares against it.
                                config.Value = item.Value;
                                _zaldeTecDbContext.Update(config);
                            }
                        }
                    }

                    // The audit record is written only when at least one key was added or changed,
                    // so an unchanged file leaves no entry.
                    if (changedParameters.Count > 0)
                    {
                        _auditService.AddSecurityAuditRecordAsync(Core.Enums.LoggableActions.SecurityLoggableAction.AppsettingsJsonFileEdited, Core.Enums.ImportanceLevel.Warn,
                            "appsettings.json", null, null, changedParameters, "Success", $"appsettings.json file was edited").GetSynchronousResult();
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure the "admin" user holds a user license on every start. It returns without
        /// changes if the user is missing, already has a reference, or no free user license is
        /// available. Otherwise the reference and an activation history entry stamped with UtcNow
        /// are saved together.
        /// </summary>
        private void RestoreAdminLicenseReference()
        {
            var adminUser = _userManager.FindByNameAsync("admin").GetSynchronousResult();
            if (adminUser == null)
                return; 
            
            // This check makes the method idempotent: once a reference exists, later starts stop
            // here.
            if (_zaldeTecDbContext.UserLicenseReferences.Any(a => a.UserId == adminUser.Id))
                return; 
            
            var license = _licensesService.GetFreeUserLicenseAsync(BILicenseTypes.user).GetSynchronousResult();
            if (license == null)
                return;
            
            _zaldeTecDbContext.UserLicenseReferences.Add(new UserLicenseReference
            {
                UserId = adminUser.Id,
                UserLicenseId = license.Id
            });

            _zaldeTecDbContext.UserLicenseActivationHistoryRecords.Add(new UserLicenseActivationHistory
            {
                ActivationDate = DateTime.UtcNow,
                UserId = adminUser.Id,
                UserLicenseId = license.Id
            });
            // This save also commits any ConfigurationSettings changes tracked earlier on the same
            // context by CheckConfigurationChanges.
            _zaldeTecDbContext.SaveChanges();
        }
        
        private void CreateDefaultSecurityRules()
        {
            // Default rules are created only on a database with no users, which is why Initialize
            // calls this before CreateDefaultUser.
            if (!_userManager.Users.Any())
            {
                _securityRuleService.InitDefaultRules();
            }
        }

        /// <summary>
        /// Releases the owned resources and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing is true, the two contexts and both Identity managers passed to the
        /// constructor are disposed. The other injected services are not. The _disposed flag makes
        /// repeat calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _zaldeTecDbContext.Dispose();
                _userManager.Dispose();
                _dataProtectionKeysDbContext.Dispose();
                _roleManager.Dispose();
            }

            _disposed = true;
        }
    }
}
