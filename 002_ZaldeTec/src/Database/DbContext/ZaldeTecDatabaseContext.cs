/*
 * Defines the application's Entity Framework Core context, which combines the ASP.NET Identity
 * tables for ZaldeTecUser with the application's own entity sets, and reads values from a database
 * sequence. The public constructor stores database settings, a request id, a cache provider and a
 * trace logger. OnConfiguring then uses those to point the context at PostgreSQL through Npgsql
 * and to attach three interceptors. The internal constructor takes ready-made options instead, so
 * those fields stay null and the options must already name a provider. OnModelCreating registers
 * the SubDatasetTreeId sequence and applies entity configurations. GetNexSequenceValueAsync reads
 * the next value of that same sequence with raw SQL, using a name and schema from the same lookup
 * so the two always match.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Configurations;
using ZaldeTec.Database.DbContext.Interceptors;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.Database.Entities.Logs;
using ZaldeTec.Database.Entities.MetaInformation;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Entities.UserConnectors;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Database.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Database.DbContext
{
    /// <summary>
    /// Inherits the Identity user, role, claim, login and token sets from IdentityDbContext, keyed
    /// to ZaldeTecUser. The entity sets below sit alongside them in the same model.
    /// </summary>
    public class ZaldeTecDatabaseContext : IdentityDbContext<ZaldeTecUser>
    {
        /// <summary>
        /// Lists the sequences callers may ask GetNexSequenceValueAsync for. Every member needs a
        /// case in GetSequenceParams; a member without one makes both model creation and value
        /// lookup throw ArgumentException.
        /// </summary>
        public enum ContextSequences
        {
            SubDatasetTreeId
        }
        
        /// <summary>
        /// Supplies the tag that SessionTagInterceptor receives. It is null when the context is
        /// built through the internal constructor, and OnConfiguring then falls back to an empty
        /// string.
        /// </summary>
        private readonly IRequestId _requestId;
        /// <summary>
        /// Whether this is null decides whether OnConfiguring sets the Npgsql connection string
        /// itself. It is non-null only when the public constructor ran.
        /// </summary>
        private readonly DatabaseSettings _configuration;
        /// <summary>
        /// Passed unchanged to InvalidateCacheInterceptor. No null check is made here.
        /// </summary>
        private readonly ICacheProvider _cacheProvider;
        /// <summary>
        /// Passed unchanged to QueryLoggingInterceptor, so logging goes through whatever logger the
        /// public constructor received.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        /// <summary>
        /// When this is null, the UpdateSqlGenerator property resolves the generator from the
        /// context's own services on each access.
        /// </summary>
        private Microsoft.EntityFrameworkCore.Update.IUpdateSqlGenerator _updateSqlGenerator;
        
        /// <summary>
        /// Each set is an expression-bodied property that calls Set&lt;T&gt;() on every access
        /// rather than storing a field. By EF Core convention the property name is the default
        /// table name for its entity. Renaming any of these properties can therefore change the
        /// mapped table unless a configuration class sets the name explicitly.
        /// </summary>
        public virtual DbSet<UsersAuditLog> UsersAuditLogs => Set<UsersAuditLog>();
        public virtual DbSet<Group> Groups => Set<Group>();
        public virtual DbSet<Entities.Directory> Directories => Set<Entities.Directory>();
        public virtual DbSet<Application> Applications => Set<Application>();
        public virtual DbSet<DataSource> DataSources => Set<DataSource>();
        public virtual DbSet<DataSourceParameter> DataSourceParameters => Set<DataSourceParameter>();
        public virtual DbSet<EtlTable> EtlTables => Set<EtlTable>();
        public virtual DbSet<DataSet> DataSets => Set<DataSet>();
        public virtual DbSet<SectionAccessTable> SectionAccessTables => Set<SectionAccessTable>();
        public virtual DbSet<EtlTableParameter> EtlTableParameters => Set<EtlTableParameter>();
        public virtual DbSet<DataSetParameter> DataSetParameters => Set<DataSetParameter>();
        public virtual DbSet<SectionAccessTableParameter> SectionAccessTableParameters => Set<SectionAccessTableParameter>();
        public virtual DbSet<EtlTableField> EtlTableFields => Set<EtlTableField>();
        public virtual DbSet<DataSetField> DataSetFields => Set<DataSetField>();
        public virtual DbSet<SectionAccessTableField> SectionAccessTableFields => Set<SectionAccessTableField>();
        public virtual DbSet<SectionAccessTableRelationship> SectionAccessTableRelationships => Set<SectionAccessTableRelationship>();
        public virtual DbSet<DataTransferJobInfo> DataTransferJobInfos => Set<DataTransferJobInfo>();
        public virtual DbSet<DataTransferLog> DataTransferLogs => Set<DataTransferLog>();
        public virtual DbSet<DirectoryGroup> DirectoryGroups => Set<DirectoryGroup>();
        public virtual DbSet<ApplicationGroup> ApplicationGroups => Set<ApplicationGroup>();
        public virtual DbSet<Dashboard> Dashboards => Set<Dashboard>();
        public virtual DbSet<ApplicationDataSource> ApplicationDataSources => Set<ApplicationDataSource>();
        public virtual DbSet<ApplicationDataSet> ApplicationDataSets => Set<ApplicationDataSet>();
        public virtual DbSet<DashboardItem> DashboardItems => Set<DashboardItem>();
        /// <summary>
        /// The true argument makes any use of this property a compile error. EF Core still
        /// discovers the DbSet property through reflection, so ModelRelationship stays part of the
        /// model.
        /// </summary>
        [Obsolete("Use ModelRelationshipsRaw or ModelRelationshipsShadow", true)]
        public virtual DbSet<ModelRelationship> ModelRelationships => Set<ModelRelationship>();

        // Набор встраиваемых моделей. Следует использовать только Raw и Shadow ModelRelationship, тк они описывают конкретную таблицу и её тип. 
        public virtual DbSet<ModelRelationshipRaw> ModelRelationshipsRaw => Set<ModelRelationshipRaw>();
        public virtual DbSet<ModelRelationshipShadow> ModelRelationshipsShadow => Set<ModelRelationshipShadow>();
        public virtual DbSet<ModelRelationshipShadowPreview> ModelRelationshipsShadowPreview => Set<ModelRelationshipShadowPreview>();
        public virtual DbSet<ModelRelationshipBase> ModelRelationshipsBase => Set<ModelRelationshipBase>();
        public virtual DbSet<ShadowTableInfo> ShadowTablesInfo => Set<ShadowTableInfo>();
        public virtual DbSet<FavouriteDashboard> FavouriteDashboards => Set<FavouriteDashboard>();
        public virtual DbSet<DashboardVisit> DashboardVisits => Set<DashboardVisit>();
        /// <summary>
        /// Without the error flag, existing references only raise compiler warnings. Code that
        /// still uses these filters keeps building while it moves to UserFilters.
        /// </summary>
        [Obsolete("Use UserFilters instead. Удалить в 1.34")]
        public virtual DbSet<AppliedUserFilter> AppliedUserFilters => Set<AppliedUserFilter>();
        /// <summary>
        /// This set is only a warning-level obsolete member. Reads and writes through it still
        /// compile and run against the mapped table.
        /// </summary>
        [Obsolete("Разбито на Expression и ExpressionApplicationReference. Удалить в 1.34")]
        public virtual DbSet<ApplicationFormula> ApplicationFormulas => Set<ApplicationFormula>();
        public virtual DbSet<CredentialInfo> CredentialInfos => Set<CredentialInfo>();
        public virtual DbSet<BILicenseConfig> BILicenseConfigs => Set<BILicenseConfig>();
        public virtual DbSet<UserActiveTabs> UserActiveTabs => Set<UserActiveTabs>();
        public virtual DbSet<UserLicense> UserLicenses => Set<UserLicense>();
        public virtual DbSet<PluginLicense> PluginLicenses => Set<PluginLicense> ();
        public virtual DbSet<UserLicenseReference> UserLicenseReferences => Set<UserLicenseReference>();
        /// <summary>
        /// The property name differs from the entity type name. Under the table-name convention,
        /// this name rather than UserToken is the default table name unless a configuration
        /// overrides it.
        /// </summary>
        public virtual DbSet<UserToken> EvvivioUserTokens => Set<UserToken>();
        public virtual DbSet<EtlTableTransformation> EtlTableTransformations => Set<EtlTableTransformation>();
        public virtual DbSet<DataSetTransformation> DataSetTransformations => Set<DataSetTransformation>();
        public virtual DbSet<SectionAccessTableTransformation> SectionAccessTableTransformations => Set<SectionAccessTableTransformation>();
        public virtual DbSet<AppVersion> AppVersions => Set<AppVersion>();
        public virtual DbSet<EtlTableLoadScheduler> EtlTableLoadSchedulers => Set<EtlTableLoadScheduler>();
        public virtual DbSet<DataSetLoadScheduler> DataSetLoadSchedulers => Set<DataSetLoadScheduler>();
        public virtual DbSet<SectionAccessTableLoadScheduler> SectionAccessTableLoadSchedulers => Set<SectionAccessTableLoadScheduler>();
        public virtual DbSet<Settings> Settings => Set<Settings>();
        public virtual DbSet<Theme> Themes => Set<Theme>();
        public virtual DbSet<SecurityRule> SecurityRules => Set<SecurityRule>();
        public virtual DbSet<AccessRelationship> AccessRelationships => Set<AccessRelationship>();
        public virtual DbSet<AccessRelationshipJob> RelationshipJobs => Set<AccessRelationshipJob>();
        public virtual DbSet<AuditRecord> AuditRecords => Set<AuditRecord>();
        public virtual DbSet<UserLicenseActivationHistory> UserLicenseActivationHistoryRecords => Set<UserLicenseActivationHistory>();
        public virtual DbSet<SecurityAuditRecord> SecurityAuditRecords => Set<SecurityAuditRecord>();
        public virtual DbSet<EventAuditRecord> EventAuditRecords => Set<EventAuditRecord>();
        public virtual DbSet<ApiAuditRecord> ApiAuditRecords => Set<ApiAuditRecord>();
        public virtual DbSet<MigrationHistoryAudit> MigrationHistoryAudits => Set<MigrationHistoryAudit>();
        public virtual DbSet<ConfigurationSetting> ConfigurationSettings => Set<ConfigurationSetting>();
        public virtual DbSet<UserExploration> UserExplorations => Set<UserExploration>();
        public virtual DbSet<FilterBookmark> FilterBookmarks => Set<FilterBookmark>();
        public virtual DbSet<UserConnector> UserConnectors => Set<UserConnector>();
        public virtual DbSet<LdapUserConnectorSetting> LdapUserConnectorSettings => Set<LdapUserConnectorSetting>();
        public virtual DbSet<UserConnectorReference> UserConnectorReferences => Set<UserConnectorReference>();
        public virtual DbSet<Entities.SharedResource> SharedResources => Set<Entities.SharedResource>();
        public virtual DbSet<AutoSavedDashboardData> AutoSavedDashboardData => Set<AutoSavedDashboardData>();
        public virtual DbSet<Restriction> Restrictions => Set<Restriction>();
        /// <summary>
        /// Like ApplicationFormulas, this set stays usable with a compiler warning only.
        /// </summary>
        [Obsolete("Разбито на Expression и ExpressionApplicationReference. Удалить в 1.34")]
        public virtual DbSet<Variable> Variables => Set<Variable>();
        public virtual DbSet<VariableOverride> VariableOverrides => Set<VariableOverride>();
        public virtual DbSet<UsefulLink> UsefulLinks => Set<UsefulLink>();
        public virtual DbSet<Note> Notes => Set<Note>();
        public virtual DbSet<IsReadNote> IsReadNotes => Set<IsReadNote>();
        public virtual DbSet<EmailReport> EmailReports => Set<EmailReport>();
        public virtual DbSet<EmailReportLog> EmailReportLogs => Set<EmailReportLog>();
        public virtual DbSet<AdminSecurityRule> AdminSecurityRules => Set<AdminSecurityRule>();
        public virtual DbSet<AdminAccessRelationship> AdminAccessRelationships => Set<AdminAccessRelationship>();
        public virtual DbSet<LicenseRule> LicenseRules => Set<LicenseRule>();
        public virtual DbSet<OpenIdUserConnectorSetting> OpenIdUserConnectorSettings => Set<OpenIdUserConnectorSetting>();
        public virtual DbSet<Visualization> Visualizations => Set<Visualization>();
        public virtual DbSet<ApplicationVisualization> ApplicationVisualization => Set<ApplicationVisualization>();
        public virtual DbSet<GeoServer> GeoServers => Set<GeoServer>();
        public virtual DbSet<GeoServerSetting> GeoServerSettings => Set<GeoServerSetting>();
        public virtual DbSet<GroupConnectorReference> GroupConnectorReferences => Set<GroupConnectorReference>();
        public virtual DbSet<UserGroupRelationship> UserGroupRelationships => Set<UserGroupRelationship>();
        public virtual DbSet<LogStorage> LogStorages => Set<LogStorage>();
        public virtual DbSet<HistoryLogStorageSize> HistoryLogStorageSizes => Set<HistoryLogStorageSize>();
        public virtual DbSet<Expression> Expressions => Set<Expression>();
        public virtual DbSet<ExpressionApplicationReference> ExpressionApplicationReferences => Set<ExpressionApplicationReference>();
        public virtual DbSet<DashboardItemDimension> DashboardItemDimensions => Set<DashboardItemDimension>();
        public virtual DbSet<DashboardItemField> DashboardItemFields => Set<DashboardItemField>();
        public virtual DbSet<DashboardItemMeasure> DashboardItemMeasures => Set<DashboardItemMeasure>();
        public virtual DbSet<ExpressionFieldReference> ExpressionFieldReferences => Set<ExpressionFieldReference>();
        public virtual DbSet<NestedExpressionReference> NestedExpressionReferences => Set<NestedExpressionReference>();
        public virtual DbSet<FilterBookmarkLink> FilterBookmarkLinks => Set<FilterBookmarkLink>();
        public virtual DbSet<ApplicationFilter> ApplicationFilters => Set<ApplicationFilter>();
        public virtual DbSet<DashboardItemFilter> DashboardItemFilters => Set<DashboardItemFilter>();
        public virtual DbSet<DimensionFilter> DimensionFilters => Set<DimensionFilter>();
        public virtual DbSet<DimensionFilterRelationship> DimensionFilterRelationships => Set<DimensionFilterRelationship>();
        public virtual DbSet<UserFilter> UserFilters => Set<UserFilter>();
        public virtual DbSet<DashboardItemBaseViewSettings> DashboardItemBaseViewSettings => Set<DashboardItemBaseViewSettings>();
        public virtual DbSet<DashboardItemContainerViewSettings> DashboardItemContainerViewSettings => Set<DashboardItemContainerViewSettings>();
        public virtual DbSet<DashboardItemPivotViewSettings> DashboardItemPivotViewSettings => Set<DashboardItemPivotViewSettings>();
        public virtual DbSet<DashboardItemGeoAnalViewSettings> DashboardItemGeoAnalViewSettings => Set<DashboardItemGeoAnalViewSettings>();
        public virtual DbSet<DashboardItemImageViewSettings> DashboardItemImageViewSettings => Set<DashboardItemImageViewSettings>();
        public virtual DbSet<DashboardItemVariableControlViewSettings> DashboardItemVariableControlViewSettings => Set<DashboardItemVariableControlViewSettings>();
        public virtual DbSet<DashboardItemButtonViewSettings> DashboardItemButtonViewSettings => Set<DashboardItemButtonViewSettings>();
        public virtual DbSet<DashboardItemAction> DashboardItemAction => Set<DashboardItemAction>();
        public virtual DbSet<DashboardItemBookmarkAction> DashboardItemBookmarkActions => Set<DashboardItemBookmarkAction>();
        public virtual DbSet<NavigationAction> DashboardItemNavigationActions => Set<NavigationAction>();
        public virtual DbSet<DashboardItemFieldBaseDataSettings> DashboardItemFieldBaseDataSettings => Set<DashboardItemFieldBaseDataSettings>();
        public virtual DbSet<DashboardItemFieldKpiDataSettings> DashboardItemKpiDataSettings => Set<DashboardItemFieldKpiDataSettings>();
        public virtual DbSet<DashboardItemFieldPivotDataSettings> DashboardItemPivotDataSettings => Set<DashboardItemFieldPivotDataSettings>();
        public virtual DbSet<DashboardItemFieldHeatMapDataSettings> DashboardItemHeatMapDataSettings => Set<DashboardItemFieldHeatMapDataSettings>();
        public virtual DbSet<DashboardItemDataSettings> DashboardItemDataSettings => Set<DashboardItemDataSettings>();
        public virtual DbSet<TotalModeDataSettings> TotalModeDataSettings => Set<TotalModeDataSettings>();
        public virtual DbSet<DashboardItemSort> DashboardItemSorts => Set<DashboardItemSort>();
        public virtual DbSet<DashboardItemTopN> DashboardItemTopN => Set<DashboardItemTopN>();
        public virtual DbSet<DashboardItemDrillState> DashboardItemDrillStates => Set<DashboardItemDrillState>();
        public virtual DbSet<DashboardItemExtraHint> DashboardItemExtraHints => Set<DashboardItemExtraHint>();
        public virtual DbSet<CustomValuesConfig> CustomValuesConfigs => Set<CustomValuesConfig>();
        public virtual DbSet<DashboardItemConditionalFormat> DashboardItemConditionalFormats => Set<DashboardItemConditionalFormat>();
        public virtual DbSet<MarkSettingsConditionalFormat> MarkSettingsConditionalFormats => Set<MarkSettingsConditionalFormat>();
        public virtual DbSet<LineSettingsConditionalFormat> LineSettingsConditionalFormats => Set<LineSettingsConditionalFormat>();
        public virtual DbSet<DashboardItemConditionalFormattingRule> DashboardItemConditionalFormattingRules => Set<DashboardItemConditionalFormattingRule>();
        public virtual DbSet<LineSettingsConditionalFormattingRule> LineSettingsConditionalFormattingRules => Set<LineSettingsConditionalFormattingRule>();
        public virtual DbSet<MarkSettingsConditionalFormattingRule> MarkSettingsConditionalFormattingRules => Set<MarkSettingsConditionalFormattingRule>();
        public virtual DbSet<DashboardItemConditionalDisplay> DashboardItemConditionalDisplays => Set<DashboardItemConditionalDisplay>();
        public virtual DbSet<ReferenceLineConditionalDisplay> ReferenceLineConditionalDisplays => Set<ReferenceLineConditionalDisplay>();
        public virtual DbSet<ReferenceLine> ReferenceLines => Set<ReferenceLine>();
        public virtual DbSet<LineSettings> LineSettings => Set<LineSettings>();
        public virtual DbSet<MarkSettings> MarkSettings => Set<MarkSettings>();
        public virtual DbSet<UserConnectorLoadScheduler> UserConnectorLoadSchedulers => Set<UserConnectorLoadScheduler>();
        public virtual DbSet<BackgroundProcess> BackgroundProcesses => Set<BackgroundProcess>();
        public virtual DbSet<BackgroundProcessArtefact> BackgroundProcessArtefacts => Set<BackgroundProcessArtefact>();
        public virtual DbSet<BackgroundProcessSubscription> BackgroundProcessSubscriptions => Set<BackgroundProcessSubscription>();
        public virtual DbSet<SubDatasetTreeNode> SubDatasetTreeNodes => Set<SubDatasetTreeNode>();
        /// <summary>
        /// Still mapped and usable with a warning. New layout data goes through
        /// DashboardItemBaseViewSettings.
        /// </summary>
        [Obsolete("Заменён на DashboardItemBaseViewSettings. Удалить в 1.34")]
        public virtual DbSet<DashboardItemLayout> DashboardItemLayouts => Set<DashboardItemLayout>();
        public virtual DbSet<ApplicationViewSettings> ApplicationViewSettings => Set<ApplicationViewSettings>();
        public virtual DbSet<DataSetMetaInformation> DataSetMetaInformations => Set<DataSetMetaInformation>();
        public virtual DbSet<DataSetTableMetaInformation> DataSetTableMetaInformations => Set<DataSetTableMetaInformation>();
        public virtual DbSet<DataSetBaseFieldMetaInformation> DataSetFieldMetaInformations => Set<DataSetBaseFieldMetaInformation>();
        public virtual DbSet<NumericFieldMetaInformation> DataSetNumericFieldMetaInformations => Set<NumericFieldMetaInformation>();
        public virtual DbSet<DateFieldMetaInformation> DataSetDateFieldMetaInformations => Set<DateFieldMetaInformation>();
        public virtual DbSet<DateTimeFieldMetaInformation> DataSetDateTimeFieldMetaInformations => Set<DateTimeFieldMetaInformation>();
        public virtual DbSet<TimeFieldMetaInformation> DataSetTimeFieldMetaInformations => Set<TimeFieldMetaInformation>();
        public virtual DbSet<BooleanFieldMetaInformation> DataSetBooleanFieldMetaInformations => Set<BooleanFieldMetaInformation>();
        public virtual DbSet<DecimalFieldMetaInformation> DataSetDecimalFieldMetaInformations => Set<DecimalFieldMetaInformation>();
        
        /// <summary>
        /// Reads configuration.Value once and keeps the resulting settings object. It does not pass
        /// options to the base class, so the provider and interceptors come only from
        /// OnConfiguring.
        /// </summary>
        public ZaldeTecDatabaseContext(
            IRequestId requestId,
            IOptions<DatabaseSettings> configuration,
            ICacheProvider cacheProvider,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            _configuration = configuration.Value;
            _requestId = requestId;
            _cacheProvider = cacheProvider;
            _traceEventsLogger = traceEventsLogger;
        }

        /// <summary>
        /// Leaves the injected fields null. OnConfiguring then skips UseNpgsql and passes a null
        /// cache provider and logger to the interceptors, so the supplied options must already
        /// configure the database provider.
        /// </summary>
        internal ZaldeTecDatabaseContext(DbContextOptions<ZaldeTecDatabaseContext> options) : base(options)
        {
        }
        
        /// <summary>
        /// EF Core runs this each time a context instance is initialized. The interceptors are
        /// therefore created fresh per context and capture that instance's request id, cache
        /// provider and logger.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (_configuration is not null)
            {
                // Takes the connection string from DatabaseSettings. Skipped for the internal
                // constructor, whose options are expected to carry the provider already.
                optionsBuilder.UseNpgsql(_configuration.GetPostgreSqlConnectionString());
            }

            // Without an IRequestId, as with the internal constructor, the interceptor is created
            // with an empty string.
            optionsBuilder.AddInterceptors(new SessionTagInterceptor(_requestId?.Value ?? string.Empty));
            optionsBuilder.AddInterceptors(new InvalidateCacheInterceptor(_cacheProvider));
            optionsBuilder.AddInterceptors(new QueryLoggingInterceptor(_traceEventsLogger));
            
            // The base call comes after the provider and interceptors are added, so anything the
            // base adds is appended to this configuration.
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
        /// EF Core normally builds the model once per context type and caches it, so this runs on
        /// first use rather than per instance. The base call must come first because it defines the
        /// Identity entities that later configurations can refer to.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            
            (var subDatasetSequenceName, var subDatasetSchemaName) = GetSequenceParams(ContextSequences.SubDatasetTreeId);

            // Declares an int sequence starting at 1. The schema from GetSequenceParams is null,
            // so the sequence lives in the model's default schema. Migrations create it, and
            // GetNexSequenceValueAsync reads from it by the same name.
            modelBuilder.HasSequence<int>(subDatasetSequenceName, subDatasetSchemaName).StartsAt(1L);

            // This configuration takes the sequence name, schema and SQL generator as constructor
            // arguments. The assembly scan below only creates configurations with a parameterless
            // constructor, so this one has to be applied explicitly. The generator is resolved
            // from the context's services at this point.
            modelBuilder.ApplyConfiguration(new SubDatasetTreeNodeConfiguration(
                subDatasetSequenceName,
                subDatasetSchemaName,
                UpdateSqlGenerator));

            // Applies every parameterless IEntityTypeConfiguration in this assembly. These run
            // after the explicit one above, so any overlapping setting for SubDatasetTreeNode made
            // here replaces the earlier value.
            modelBuilder.ApplyConfigurationsFromAssembly(typeof(ZaldeTecDatabaseContext).Assembly);
        }

        #region Генерация последовательностей

        /// <summary>
        /// Falls back to the provider's IUpdateSqlGenerator from the context's internal service
        /// provider. For Npgsql, this produces PostgreSQL syntax for reading a sequence value.
        /// </summary>
        private Microsoft.EntityFrameworkCore.Update.IUpdateSqlGenerator UpdateSqlGenerator => _updateSqlGenerator ?? this.GetService<Microsoft.EntityFrameworkCore.Update.IUpdateSqlGenerator>();
        
        /// <summary>
        /// Each call takes one value from the sequence. A value taken by a call whose work is later
        /// abandoned is not returned to the sequence, so callers can see gaps. For
        /// SubDatasetTreeId, successive calls on a fresh database return 1, 2, 3 and so on.
        /// </summary>
        public async Task<int> GetNexSequenceValueAsync(ContextSequences sequence, CancellationToken cToken = default)
        {
            (string sequenceName, string schemaName) = GetSequenceParams(sequence);

            // The generator returns only the expression that yields the next value. Prefixing
            // SELECT turns it into a query that returns that value as a single scalar.
            var sql = "SELECT " + UpdateSqlGenerator.GenerateObtainNextSequenceValueOperation(sequenceName, schemaName);
            // Uses the context's own DbConnection, so the query runs against the same database and
            // connection string as the rest of the context.
            var connection = Database.GetDbConnection();
            // DbConnection.OpenAsync throws if the connection is already open. The connection
            // therefore has to be closed when this method is called.
            await connection.OpenAsync(cToken);

            // The command is disposed when the method returns. The connection itself is closed
            // explicitly below and is not disposed, because it belongs to the context.
            using var cmd = connection.CreateCommand();
        
            cmd.CommandText = sql;
            var scalar = await cmd.ExecuteScalarAsync(cToken);
        
            // Closing here returns the connection to its closed state, so the context's own
            // operations can open it again later.
            await connection.CloseAsync();
            // Convert.ToInt32 accepts whichever numeric type the provider returns. It throws
            // OverflowException for a value outside int range and InvalidCastException for DBNull.
            return Convert.ToInt32(scalar);
        }
        
        /// <summary>
        /// Maps a sequence to its database name and schema; both the model setup and the value
        /// lookup use this mapping. For example, SubDatasetTreeId gives ("SubDatasetsTreeId",
        /// null), where null means the default schema. Any other value, such as an int cast to the
        /// enum, throws ArgumentException.
        /// </summary>
        private static (string sequenceName, string schemaName) GetSequenceParams(ContextSequences sequence)
        {
            return sequence switch
            {
                ContextSequences.SubDatasetTreeId => (sequenceName: "SubDatasetsTreeId", schemaName: default),
                _ => throw new ArgumentException($"Sequence parameters for '{sequence}' is not present.", nameof(sequence)),
            };
        }

        #endregion Генерация последовательностей
    }
}
