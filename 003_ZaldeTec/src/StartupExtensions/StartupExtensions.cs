/*
 * Registers the application's services and its two pooled Entity Framework database contexts with
 * the dependency-injection container. AddServices maps concrete classes, and interfaces to their
 * implementations, mostly with a per-request (scoped) lifetime plus a few singletons and
 * transients. AddTriggers points both contexts at PostgreSQL through one connection string and
 * attaches trigger classes that run when entities are saved. Both methods extend
 * IServiceCollection, so they must be called during startup, before the service provider is built.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using EntityFrameworkCore.Triggered.Infrastructure;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.ExportPDF.Generators;
using ZaldeTec.Models.EmailReport;
using ZaldeTec.Repositories;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Triggers.Audit;
using ZaldeTec.Triggers.Rules;
using ZaldeTec.Triggers.Settings;
using ZaldeTec.UserAuth.Kerberos;
using ZaldeTec.UserAuth;
using AuditService = ZaldeTec.Services.AuditService;
using CredentialsService = ZaldeTec.Services.CredentialsService;
using DataSetsService = ZaldeTec.Services.DataSetsService;
using FormulasService = ZaldeTec.Services.FormulasService;
using LicensesService = ZaldeTec.Services.LicensesService;
using ModelService = ZaldeTec.Services.ModelService;
using SecurityRuleService = ZaldeTec.Services.SecurityRuleService;
using ILdapProvider = ZaldeTec.UserAuth.Ldap.ILdapProvider;
using LdapProvider = ZaldeTec.UserAuth.Ldap.LdapProvider;

namespace ZaldeTec.StartupExtensions
{

    public static class StartupExtensions
    {

        /// <summary>
        /// Injects all new services for dependy injection.
        /// </summary>
        /// <param name="services"></param>
        public static void AddServices(this IServiceCollection services)
        {
            services.AddScoped<DbInitializer>();
            // UsersService is registered both as itself and as IUsersService. These are separate
            // registrations, so one request that asks for both gets two distinct instances that
            // share no state.
            services.AddScoped<UsersService>();
            services.AddScoped<IUsersService, UsersService>();
            services.AddScoped<ApplicationService>();
            services.AddScoped<ModelService>();
            services.AddScoped<DataSetsService>();
            services.AddScoped<FormulasService>();
            services.AddScoped<CredentialsService>();
            services.AddScoped<LicensesService>();
            services.AddScoped<AuthService>();
            services.AddScoped<FilesService>();
            services.AddScoped<IFilesService, FilesService>();
            services.AddScoped<SecurityRuleService>();
            services.AddScoped<ISecurityRuleService, SecurityRuleService>();
            services.AddScoped<AuditService>();
            services.AddScoped<IAuditService, AuditService>();
            services.AddScoped<KerberosAuthTicketValidator>();
            services.AddScoped<IndexesDatabaseService>();
            services.AddScoped<DirectoriesService>();
            services.AddScoped<SharedResourcesService>();
            services.AddScoped<AutoSavedDashboardDataService>();
            services.AddScoped<IAutoSavedDashboardDataService, AutoSavedDashboardDataService>();
            services.AddScoped<RestrictionsService>();
            // Adds IUserConnectorService dependency
            services.AddScoped<IUserConnectorService<LdapUserConnectorDTO>, LdapUserConnectorService>();
            services.AddScoped<IUserConnectorService<OpenIdUserConnectorDTO>, OpenIdUserConnectorService>();
            services.AddScoped<UserConnectorService>();
            services.AddScoped<DashboardService>();
            services.AddScoped<EtlService>();
            services.AddScoped<DashboardItemsService>();
            services.AddScoped<VariablesService>();
            services.AddScoped<UsefulLinksService>();
            services.AddScoped<DataSourceService>();
            services.AddScoped<NotesService>();
            services.AddScoped<ZaldeTec.Services.Interfaces.ICultureService, CultureService>();
            services.AddScoped<EmailReportsService>();

            // Singletons live for the whole application and are shared across requests. A scoped
            // service injected into them would be held past the request that created it.
            services.AddSingleton<TokenLifetimeService>();
            services.AddSingleton<IPersistentDataService, PersistentDataService>();
            // Consumers that ask for these interfaces get the Hangfire and PDF implementations for
            // the current request. They are never resolved through the concrete types.
            services.AddScoped<ZaldeTec.Services.Interfaces.IBackgroundProcessing, HangfireService>();
            services.AddScoped<ZaldeTec.Services.Interfaces.IPdfService, PdfService>();

            services.AddScoped<IJwtSecurityTokenService, JwtSecurityTokenService>();
            services.AddScoped<EfRepository<EmailReportLog, int>>();
            // The mail sender is resolved by the full generic interface with a MemoryStream
            // payload. A consumer must ask for exactly this closed type, or nothing is found.
            services.AddScoped<Core.Interfaces.Services.IMessageService<string, Core.Interfaces.Messages.IMailMessageRequest<MemoryStream>>, ZaldeTec.Mails.Services.MailMessageService>();

            // One SettingsService class is registered as itself and under nine settings
            // interfaces. Each registration is independent, so within one request each interface
            // resolves to its own SettingsService instance, not to one shared object.
            services.AddScoped<SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.ISettingsService, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.IAdLoginSettingsExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.ICartographySettingsExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.IFailedAccessSettingsExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.IPasswordPolicySettingsExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.ISecurityLogsSettingsExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.ITokenLifetimeSettingValueExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.IUsefulSettingsExtension, SettingsService>();
            services.AddScoped<Core.Interfaces.Services.SettingsService.Extensions.ISMTPSettingsExtension, SettingsService>();


            // IResourceService is also registered as transient further down. When one service is
            // resolved, the last registration wins, so it comes back transient and this scoped
            // mapping only shows up when all IResourceService implementations are enumerated.
            services.AddScoped<ZaldeTec.Services.Interfaces.IResourceService, ResourceService>();
            services.AddScoped<IAdminAccessRelationshipsService, AdminAccessRelationshipsService>();
            services.AddScoped<AdminSecurityRulesService>();

            services.AddScoped<ILicenseRuleService, ZaldeTec.Services.LicenseRuleService>();
            // LicensesService itself is already registered on its own above. Resolving this
            // interface gives a different instance from resolving the concrete class.
            services.AddScoped<ZaldeTec.Services.Interfaces.ILicensesService, ZaldeTec.Services.LicensesService>();
            services.AddScoped<IUserTokenService, UserTokenService>();
            // As with LicensesService, asking for IUserTokenService and for UserTokenService in
            // one request yields two separate instances.
            services.AddScoped<UserTokenService>();

            services.AddScoped<VisualizationService>();
            // ActiveDirectoryProvider is a singleton, so one instance serves every request. The
            // LDAP and OpenID providers that follow are created per request instead.
            services.AddSingleton<ActiveDirectoryProvider>();
            services.AddScoped<ILdapProvider, LdapProvider>();
            services.AddScoped<ZaldeTec.UserAuth.OpenIdProvider, ZaldeTec.UserAuth.OpenIdProvider>();
            services.AddScoped<ZaldeTec.Repositories.Interfaces.IReadOnlyFunctionsRepository, InMemoryFunctionsRepository>();
            // ResourceService is transient here, so every resolution creates a new instance, even
            // within one request.
            services.AddTransient<ResourceService>();
            services.AddTransient<ZaldeTec.Services.Interfaces.IResourceService, ResourceService>();
            // ExportService backs both this PDF export interface and the data export interface
            // registered below. Each interface gets its own scoped instance.
            services.AddScoped<ZaldeTec.Core.Interfaces.Services.Exports.IExportPdfService, ZaldeTec.Services.ExportService>();


            // The PDF generator is a single shared instance for the whole application. Any state
            // it keeps is seen by concurrent requests.
            services.AddSingleton<Core.Interfaces.Generators.IPdfGenerator, PuppeteerPdfGenerator>();

            services.AddScoped<ZaldeTec.Core.Interfaces.Services.Exports.IExportDataService<ZaldeTec.ViewModels.Export.ExportDataConfigViewModel>, ZaldeTec.Services.ExportService>();
            services.AddScoped<Core.Interfaces.Services.IUserGroupService<ZaldeTec.DTOs.UserGroupDTOs.UserGroupDto>, Services.UserGroupService>();
            services.AddScoped<IImportGroupAndUsersService, Services.ImportLdapGroupAndUsers.ImportLdapGroupAndUsersService>();
            services.AddScoped<ZaldeTec.Services.Interfaces.IImportUserService, ZaldeTec.Services.ImportUserService>();
        }


        /// <summary>
        /// Both contexts get the same connection string, so they work on the same PostgreSQL
        /// database with different trigger sets. They are pooled, which means context instances are
        /// reset and reused rather than created for each request.
        /// </summary>
        public static void AddTriggers(this IServiceCollection services, string connectionString)
        {

            services.AddTriggeredDbContextPool<ApplicationIdentityDatabaseContext>(options =>
            {
                options.UseNpgsql(connectionString);
                options.UseTriggers(triggers =>
                {
                    // With CascadeBehavior.None, changes that triggers make during a save do not
                    // start another round of triggers.
                    triggers.CascadeBehavior(CascadeBehavior.None);
                    // These triggers cover user, user-role and user-claim changes in the identity
                    // context: auditing, security rules, licenses and admin access relationships.
                    triggers.AddTrigger<AuditZaldeTecUserTrigger>();
                    triggers.AddTrigger<AuditIdentityTriggerUserRole>();
                    triggers.AddTrigger<AuditIdentityTriggerForUserClaim>();
                    triggers.AddTrigger<RuleTriggerForUser>();
                    triggers.AddTrigger<RuleTriggerForUserClaim>();
                    triggers.AddTrigger<Triggers.License.LicenseTriggerForUser>();
                    triggers.AddTrigger<Triggers.License.LicenseTriggerForUsersClaim>();
                    triggers.AddTrigger<Triggers.AdminAccessRelationships.ZaldeTecUserTrigger>();
                });
            });

            // The main application context gets its own trigger set. It adds accesses when
            // entities are created or updated, and it reacts to settings updates and admin
            // security rule changes.
            services.AddTriggeredDbContextPool<ZaldeTecDatabaseContext>(options =>
            {
                options.UseNpgsql(connectionString);
                options.UseTriggers(triggers =>
                {
                    // This context uses the same no-cascade setting as the identity context. A
                    // trigger's own writes therefore do not fire these triggers again in the same
                    // save.
                    triggers.CascadeBehavior(CascadeBehavior.None);
                    triggers.AddTrigger<AddAccessesByCreateEntity>();
                    triggers.AddTrigger<AddAccessesByUpdateEntity>();
                    triggers.AddTrigger<SettingsUpdatedTrigger>();
                    triggers.AddTrigger<Triggers.AdminAccessRelationships.AdminSercurityRuleTrigger>();
                });
            });
        }
    }
}
