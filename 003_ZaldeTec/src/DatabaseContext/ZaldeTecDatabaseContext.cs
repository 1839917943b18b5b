/*
 * Defines the EF Core model and connection setup for an Identity-based PostgreSQL database. DbSet
 * properties expose the entities. OnConfiguring takes the Npgsql connection string from injected
 * DatabaseSettings and attaches a session-tag interceptor and a cache-invalidation interceptor.
 * OnModelCreating declares relationships, delete behaviors, unique indexes, column defaults,
 * inheritance mapping strategies and check constraints, several of which embed enum values as
 * integer literals. A sequence for sub-dataset tree ids is declared in the model and also read on
 * demand by GetNexSequenceValueAsync; both resolve its name through GetSequenceParams and the
 * provider's IUpdateSqlGenerator, so the column default and the manual read issue the same
 * next-value SQL.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.Options;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.DatabaseContext.Interceptors;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Admin;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.Abstract;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay.Abstract;
using ZaldeTec.Models.DataConfigsAdditional.CustomValues;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Models.Logs;
using ZaldeTec.Models.MetaInformation;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Models.Reports.Mail;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.ObjectsAudit;
using ZaldeTec.Services.Interfaces;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.DatabaseContext;

/// <summary>
/// EF Core context for the platform on PostgreSQL, extending the Identity context for ZaldeTecUser.
/// Every instance adds a session-tagging interceptor and a cache-invalidation interceptor.
/// </summary>
public class ZaldeTecDatabaseContext : IdentityDbContext<ZaldeTecUser>
{
    /// <summary>
    /// Only the public constructor sets this. With the options-based constructor it stays null, and
    /// OnConfiguring then passes string.Empty to the session tag interceptor.
    /// </summary>
    private readonly IRequestId? _requestId;
    /// <summary>
    /// When non-null, OnConfiguring builds the Npgsql connection from it. When null, the provider
    /// must already be configured in the options handed to the internal constructor.
    /// </summary>
    private readonly DatabaseSettings? _configuration;
    /// <summary>
    /// Handed to every InvalidateCacheInterceptor that OnConfiguring creates for this context
    /// instance.
    /// </summary>
    private readonly IFusionCacheProvider _cacheProvider;
    /// <summary>
    /// Read through the UpdateSqlGenerator property. While it is null, that property resolves the
    /// generator from the context's internal services on each access.
    /// </summary>
    private IUpdateSqlGenerator? _updateSqlGenerator;

    public virtual DbSet<UsersAuditLog> UsersAuditLogs { get; set; }
    public virtual DbSet<Group> Groups { get; set; }
    public virtual DbSet<Directory> Directories { get; set; }
    public virtual DbSet<Application> Applications { get; set; }
    public virtual DbSet<DataSource> DataSources { get; set; }
    public virtual DbSet<DataSourceParameter> DataSourceParameters { get; set; }
    public virtual DbSet<EtlTable> EtlTables { get; set; }
    public virtual DbSet<DataSet> DataSets { get; set; }
    public virtual DbSet<SectionAccessTable> SectionAccessTables { get; set; }

    public virtual DbSet<EtlTableParameter> EtlTableParameters { get; set; }
    public virtual DbSet<DataSetParameter> DataSetParameters { get; set; }
    public virtual DbSet<SectionAccessTableParameter> SectionAccessTableParameters { get; set; }

    public virtual DbSet<EtlTableField> EtlTableFields { get; set; }
    public virtual DbSet<DataSetField> DataSetFields { get; set; }
    public virtual DbSet<SectionAccessTableField> SectionAccessTableFields { get; set; }
    public virtual DbSet<SectionAccessTableRelationship> SectionAccessTableRelationships { get; set; }

    public virtual DbSet<DataTransferJobInfo> DataTransferJobInfos { get; set; }
    public virtual DbSet<DataTransferLog> DataTransferLogs { get; set; }

    public virtual DbSet<DirectoryGroup> DirectoryGroups { get; set; }
    public virtual DbSet<ApplicationGroup> ApplicationGroups { get; set; }
    public virtual DbSet<Dashboard> Dashboards { get; set; }
    public virtual DbSet<ApplicationDataSource> ApplicationDataSources { get; set; }
    public virtual DbSet<ApplicationDataSet> ApplicationDataSets { get; set; }
    public virtual DbSet<DashboardItem> DashboardItems { get; set; }

    /// <summary>
    /// Marked obsolete with error set to true, so any code that reads this property fails to
    /// compile. The entity type is still part of the model, and OnModelCreating configures a unique
    /// index on it.
    /// </summary>
    [Obsolete("Use ModelRelationshipsRaw or ModelRelationshipsShadow", true)]
    public virtual DbSet<ModelRelationship> ModelRelationships { get; set; }

    public virtual DbSet<ModelRelationshipRaw> ModelRelationshipsRaw { get; set; }
    public virtual DbSet<ModelRelationshipShadow> ModelRelationshipsShadow { get; set; }
    public virtual DbSet<ModelRelationshipShadowPreview> ModelRelationshipsShadowPreview { get; set; }
    /// <summary>
    /// ModelRelationshipBase is mapped with the TPC strategy further down. A query on this set
    /// therefore spans the separate tables of the Raw, Shadow and ShadowPreview types.
    /// </summary>
    public virtual DbSet<ModelRelationshipBase> ModelRelationshipsBase { get; set; }
    public virtual DbSet<ShadowTableInfo> ShadowTablesInfo { get; set; }

    public virtual DbSet<FavouriteDashboard> FavouriteDashboards { get; set; }
    public virtual DbSet<DashboardVisit> DashboardVisits { get; set; }

    /// <summary>
    /// Obsolete as a warning only. It still compiles, and the entity remains mapped.
    /// </summary>
    [Obsolete("Use UserFilters instead")]
    public virtual DbSet<AppliedUserFilter> AppliedUserFilters { get; set; }

    [Obsolete("Разбито на Expression и ExpressionApplicationReference")]
    public virtual DbSet<ApplicationFormula> ApplicationFormulas { get; set; }

    public virtual DbSet<CredentialInfo> CredentialInfos { get; set; }
    public virtual DbSet<BILicenseConfig> BILicenseConfigs { get; set; }
    public virtual DbSet<UserActiveTabs> UserActiveTabs { get; set; }

    public virtual DbSet<UserLicense> UserLicenses { get; set; }
    public virtual DbSet<UserLicenseReference> UserLicenseReferences { get; set; }

    public virtual DbSet<UserToken> EvvivioUserTokens { get; set; }

    public virtual DbSet<EtlTableTransformation> EtlTableTransformations { get; set; }
    public virtual DbSet<DataSetTransformation> DataSetTransformations { get; set; }
    public virtual DbSet<SectionAccessTableTransformation> SectionAccessTableTransformations { get; set; }
    
    public virtual DbSet<AppVersion> AppVersions { get; set; }
    
    public virtual DbSet<EtlTableLoadScheduler> EtlTableLoadSchedulers { get; set; }
    public virtual DbSet<DataSetLoadScheduler> DataSetLoadSchedulers { get; set; }
    public virtual DbSet<SectionAccessTableLoadScheduler> SectionAccessTableLoadSchedulers { get; set; }
    public virtual DbSet<Settings> Settings { get;set; }
    public virtual DbSet<Theme> Themes { get;set; }
    public virtual DbSet<AccessRelationship> AccessRelationships { get; set; }

    public virtual DbSet<SecurityRule> SecurityRules { get; set; }
    public virtual DbSet<AccessRelationshipJob> RelationshipJobs { get; set; }

    //audits
    public virtual DbSet<AuditRecord> AuditRecords { get; set; }
    public virtual DbSet<UserLicenseActivationHistory> UserLicenseActivationHistoryRecords { get; set; }
    public virtual DbSet<SecurityAuditRecord> SecurityAuditRecords { get; set; }
    public virtual DbSet<EventAuditRecord> EventAuditRecords { get; set; }
    public virtual DbSet<ApiAuditRecord> ApiAuditRecords { get; set; }
    public virtual DbSet<ConfigurationSetting> ConfigurationSettings { get; set; }

    public virtual DbSet<UserExploration> UserExplorations { get; set; }

    public virtual DbSet<FilterBookmark> FilterBookmarks { get; set; }

    public virtual DbSet<UserConnector> UserConnectors { get; set; }
    public virtual DbSet<LdapUserConnectorSetting> LdapUserConnectorSettings { get; set; }
    public virtual DbSet<UserConnectorReference> UserConnectorReferences { get; set; }
    public virtual DbSet<SharedResource> SharedResources { get; set; }
    public virtual DbSet<AutoSavedDashboardData> AutoSavedDashboardData { get; set; }
    public virtual DbSet<Restriction> Restrictions { get; set; }

    [Obsolete("Разбито на Expression и ExpressionApplicationReference")]
    public virtual DbSet<Variable> Variables { get; set; }

    public virtual DbSet<VariableOverride> VariableOverrides { get; set; }
    public virtual DbSet<UsefulLink> UsefulLinks { get; set; }
    public virtual DbSet<Note> Notes { get; set; }
    public virtual DbSet<IsReadNote> IsReadNotes { get; set; }

    //Email reports
    public virtual DbSet<EmailReport> EmailReports { get; set; }
    public virtual DbSet<EmailReportLog> EmailReportLogs { get; set; }

    //admin rights
    public virtual DbSet<AdminSecurityRule> AdminSecurityRules { get; set; }
    public virtual DbSet<AdminAccessRelationship> AdminAccessRelationships { get; set; }

    public virtual DbSet<LicenseRule> LicenseRules { get; set; }
    public virtual DbSet<OpenIdUserConnectorSetting> OpenIdUserConnectorSettings { get; set; }

    //visualization from EvvivioStudio
    public virtual DbSet<Visualization> Visualizations { get; set; }
    public virtual DbSet<ApplicationVisualization> ApplicationVisualization { get; set; }
    public virtual DbSet<GeoServer> GeoServers { get; set; }
    public virtual DbSet<GeoServerSetting> GeoServerSettings { get; set; }
    public virtual DbSet<GroupConnectorReference> GroupConnectorReferences { get; set; }
    public virtual DbSet<UserGroupRelationship> UserGroupRelationships { get; set; }
    public virtual DbSet<UserKerberosTicket> UserKerberosTickets { get; set; }

    public virtual DbSet<LogStorage> LogStorages { get; set; }
    public virtual DbSet<HistoryLogStorageSize> HistoryLogStorageSizes { get; set; }

    //DataConfigs
    public virtual DbSet<Expression> Expressions { get; set; }
    public virtual DbSet<ExpressionApplicationReference> ExpressionApplicationReferences { get; set; }
    public virtual DbSet<DashboardItemDimension> DashboardItemDimensions { get; set; }
    public virtual DbSet<DashboardItemField> DashboardItemFields { get; set; }
    public virtual DbSet<DashboardItemMeasure> DashboardItemMeasures { get; set; }
    public virtual DbSet<ExpressionFieldReference> ExpressionFieldReferences { get; set; }
    public virtual DbSet<NestedExpressionReference> NestedExpressionReferences { get; set; }

    public virtual DbSet<FilterBookmarkLink> FilterBookmarkLinks { get; set; }
    public virtual DbSet<ApplicationFilter> ApplicationFilters { get; set; }
    public virtual DbSet<DashboardItemFilter> DashboardItemFilters { get; set; }
    public virtual DbSet<DimensionFilter> DimensionFilters { get; set; }
    public virtual DbSet<DimensionFilterRelationship> DimensionFilterRelationships { get; set; }
    public virtual DbSet<UserFilter> UserFilters { get; set; }
    
    /// <summary>
    /// Свойства элементов графиков.
    /// </summary>
    public virtual DbSet<DashboardItemBaseViewSettings> DashboardItemBaseViewSettings { get; set; }

    public virtual DbSet<DashboardItemContainerViewSetting> DashboardItemContainerViewSettings { get; set; }
    public virtual DbSet<DashboardItemPivotViewSettings> DashboardItemPivotViewSettings { get; set; }
    public virtual DbSet<DashboardItemGeoAnalViewSettings> DashboardItemGeoAnalViewSettings { get; set; }
    public virtual DbSet<DashboardItemImageViewSettings> DashboardItemImageViewSettings { get; set; }
    public virtual DbSet<DashboardItemVariableControlViewSettings> DashboardItemVariableControlViewSettings { get; set; }
    public virtual DbSet<DashboardItemButtonViewSettings> DashboardItemButtonViewSettings { get; set; }
    public virtual DbSet<DashboardItemAction> DashboardItemAction { get; set; }
    public virtual DbSet<DashboardItemBookmarkAction> DashboardItemBookmarkActions { get; set; }
    public virtual DbSet<NavigationAction> DashboardItemNavigationActions { get; set; }

    public virtual DbSet<DashboardItemFieldBaseDataSettings> DashboardItemFieldBaseDataSettings { get; set; } 
    public virtual DbSet<DashboardItemFieldKpiDataSettings> DashboardItemKpiDataSettings { get; set; }
    public virtual DbSet<DashboardItemFieldPivotDataSettings> DashboardItemPivotDataSettings { get; set; }
    public virtual DbSet<DashboardItemDataSettings> DashboardItemDataSettings { get; set; }
    public virtual DbSet<TotalModeDataSettings> TotalModeDataSettings { get; set; }

    public virtual DbSet<DashboardItemSort> DashboardItemSorts { get; set; }
    public virtual DbSet<DashboardItemTopN> DashboardItemTopN { get; set; }
    public virtual DbSet<DashboardItemDrillState> DashboardItemDrillStates { get; set; } 
    public virtual DbSet<DashboardItemExtraHint> DashboardItemExtraHints { get; set; }

    public virtual DbSet<CustomValuesConfig> CustomValuesConfigs { get; set; }
    
    public virtual DbSet<DashboardItemConditionalFormat> DashboardItemConditionalFormats { get; set; } //тоже наследуемый класс
    public virtual DbSet<MarkSettingsConditionalFormat> MarkSettingsConditionalFormats { get; set; }
    public virtual DbSet<LineSettingsConditionalFormat> LineSettingsConditionalFormats { get; set; }
    public virtual DbSet<DashboardItemConditionalFormattingRule> DashboardItemConditionalFormattingRules { get; set; } //тоже наследуемый класс
    public virtual DbSet<LineSettingsConditionalFormattingRule> LineSettingsConditionalFormattingRules { get; set; }
    public virtual DbSet<MarkSettingsConditionalFormattingRule> MarkSettingsConditionalFormattingRules { get; set; }

    public virtual DbSet<DashboardItemConditionalDisplay> DashboardItemConditionalDisplays { get; set; } //тоже наследуемый класс
    public virtual DbSet<ReferenceLineConditionalDisplay> ReferenceLineConditionalDisplays { get; set; }
    
    public virtual DbSet<ReferenceLine> ReferenceLines { get; set; }
    public virtual DbSet<LineSettings> LineSettings { get; set; }
    public virtual DbSet<MarkSettings> MarkSettings { get; set; }
    
    public virtual DbSet<UserConnectorLoadScheduler> UserConnectorLoadSchedulers { get; set; }
    
    public virtual DbSet<BackgroundProcess> BackgroundProcesses { get; set; }
    public virtual DbSet<BackgroundProcessArtefact> BackgroundProcessArtefacts { get; set; }
    public virtual DbSet<BackgroundProcessSubscription> BackgroundProcessSubscriptions { get; set; }

    public virtual DbSet<SubDatasetTreeNode> SubDatasetTreeNodes { get; set; }

    [Obsolete("Заменён на DashboardItemBaseViewSettings")]
    public virtual DbSet<DashboardItemLayout> DashboardItemLayouts { get; set; }
    
    public virtual DbSet<ApplicationViewSettings> ApplicationViewSettings { get; set; }

    public virtual DbSet<DataSetMetaInformation> DataSetMetaInformations { get; set; }
    public virtual DbSet<DataSetTableMetaInformation> DataSetTableMetaInformations { get; set; }
    public virtual DbSet<DataSetBaseFieldMetaInformation> DataSetFieldMetaInformations { get; set; }
    public virtual DbSet<NumericFieldMetaInformation> DataSetNumericFieldMetaInformations { get; set; }
    public virtual DbSet<DateFieldMetaInformation> DataSetDateFieldMetaInformations { get; set; }
    public virtual DbSet<DateTimeFieldMetaInformation> DataSetDateTimeFieldMetaInformations { get; set; }
    public virtual DbSet<TimeFieldMetaInformation> DataSetTimeFieldMetaInformations { get; set; }
    public virtual DbSet<BooleanFieldMetaInformation> DataSetBooleanFieldMetaInformations { get; set; }
    public virtual DbSet<DecimalFieldMetaInformation> DataSetDecimalFieldMetaInformations { get; set; }
    
    /// <summary>
    /// Constructor used by dependency injection. No DbContextOptions reach the base class here, so
    /// OnConfiguring alone selects the Npgsql provider from the configuration value.
    /// </summary>
    public ZaldeTecDatabaseContext(IRequestId? requestId, IOptions<DatabaseSettings> configuration, IFusionCacheProvider cacheProvider)
    {
        _configuration = configuration.Value;
        _requestId = requestId;
        _cacheProvider = cacheProvider;
    }
   
    /// <summary>
    /// Options-based constructor. The options must already carry the database provider, because
    /// _configuration stays null and OnConfiguring skips UseNpgsql. _requestId and _cacheProvider
    /// are also left unset on this path.
    /// </summary>
    internal ZaldeTecDatabaseContext(DbContextOptions<ZaldeTecDatabaseContext> options) : base(options)
    {
        
    }

    /// <summary>
    /// EF Core calls this once per context instance, before first use. Each instance therefore gets
    /// its own new interceptor objects, bound to that instance's request id and cache provider.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (_configuration is not null)
        {
            // Runs only for contexts built by the DI constructor. For those, the connection string
            // comes from DatabaseSettings.GetPostgreSqlConnectionString.
            optionsBuilder.UseNpgsql(_configuration.GetPostgreSqlConnectionString());
        }

        // When no IRequestId is injected, or when its Value is null, the interceptor is built with
        // string.Empty.
        optionsBuilder.AddInterceptors(new SessionTagInterceptor(_requestId?.Value ?? string.Empty));
        optionsBuilder.AddInterceptors(new InvalidateCacheInterceptor(_cacheProvider));
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Builds the model once per context type; EF Core caches the result, so instance fields only
    /// influence it through the services resolved here. The Identity base configuration runs first,
    /// so the Identity tables exist before the custom settings below adjust them.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        #region Identity

        // Sets a custom annotation on the Identity claim's UserId property metadata. Code that
        // reads annotations from the model can find it there.
        modelBuilder.Entity<IdentityUserClaim<string>>(b =>
        {
            b.Property(e => e.UserId)
                .Metadata.AddAnnotation("AuditableIdKeyAttribute", true);
        });

        #endregion

        #region Модели ДС

        // Unique composite index on the obsolete ModelRelationship entity. Each application can
        // hold at most one row per left/right field pair.
        modelBuilder.Entity<ModelRelationship>()
            .HasIndex(p => new { p.ApplicationId, p.LeftFieldId, p.RightFieldId })
            .IsUnique();

        // Table-per-hierarchy: EtlTable and its derived types share one table, told apart by a
        // discriminator column.
        modelBuilder.Entity<EtlTable>()
            .UseTphMappingStrategy(); // table-per-hierarchy (TPH), table-per-concrete-type (TPC)

        #endregion

        #region Источники данных(DataSource)

        // Deleting a DataSource deletes its DataSets in the database as well.
        modelBuilder.Entity<DataSet>()
            .HasOne(x => x.DataSource)
            .WithMany(x => x.DataSets)
            .HasForeignKey(x => x.DataSourceId)
            .OnDelete(DeleteBehavior.Cascade);

        // DataSet names must be unique across all rows, not just within one DataSource.
        modelBuilder.Entity<DataSet>()
            .HasIndex(ds => ds.Name)
            .IsUnique();

        // A user can hold at most one active-tab row per ItemId.
        modelBuilder.Entity<UserActiveTabs>()
            .HasIndex(x => new { x.UserId, x.ItemId })
            .IsUnique();

        // The database fills CreateDate with now() when an insert does not send a value for it.
        modelBuilder.Entity<DataSet>().Property(d => d.CreateDate)
            .HasDefaultValueSql("now()");
        #endregion

        #region Приложения

        // Prevents the same DataSet from being linked to the same Application twice.
        modelBuilder.Entity<ApplicationDataSet>()
            .HasIndex(ds => new { ds.ApplicationId, ds.DataSetId })
            .IsUnique();

        #endregion

        #region Доступ к строкам

        // One-to-one with the foreign key on SectionAccessTable. EF makes ApplicationId a unique
        // index, so an application has at most one section access table, and deleting the
        // application deletes it.
        modelBuilder.Entity<SectionAccessTable>().HasOne(x => x.Application).WithOne()
            .HasForeignKey<SectionAccessTable>(x => x.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a DataSource keeps the section access table and sets its DataSourceId to null.
        modelBuilder.Entity<SectionAccessTable>().HasOne(x => x.DataSource).WithMany()
            .HasForeignKey(x => x.DataSourceId)
            .OnDelete(DeleteBehavior.SetNull);
        // The foreign key lives on SectionAccessTableViewSettings, so deleting the section access
        // table deletes its view settings row.
        modelBuilder.Entity<SectionAccessTable>().HasOne(x => x.ViewSettings).WithOne()
            .HasForeignKey<SectionAccessTableViewSettings>(x => x.SectionAccessTableId)
            .OnDelete(DeleteBehavior.Cascade);

        // Table-per-concrete-type: each concrete parameter type gets its own table with all
        // columns, and there is no shared base table. Key values still have to be unique across
        // those tables.
        modelBuilder.Entity<EtlTableParameter>().UseTpcMappingStrategy(); // table-per-hierarchy (TPH), table-per-concrete-type (TPC)
        // The foreign key column keeps the base-class name EtlTableId even though here it points
        // at DataSet. The same pattern repeats below for section access tables and for fields.
        modelBuilder.Entity<DataSetParameter>().HasOne(x => x.DataSet).WithMany(x=>x.Parameters).HasForeignKey(x=>x.EtlTableId);

        modelBuilder.Entity<SectionAccessTableParameter>().HasOne(x => x.SectionAccessTable).WithMany(x=>x.Parameters).HasForeignKey(x=>x.EtlTableId);

        modelBuilder.Entity<EtlTableField>().UseTphMappingStrategy(); // table-per-hierarchy (TPH), table-per-concrete-type (TPC)
        modelBuilder.Entity<DataSetField>().HasOne(x => x.DataSet).WithMany(x=>x.Fields).HasForeignKey(x=>x.EtlTableId);
        modelBuilder.Entity<SectionAccessTableField>().HasOne(x => x.SectionAccessTable).WithMany(x=>x.Fields).HasForeignKey(x=>x.EtlTableId);

        modelBuilder.Entity<EtlTableTransformation>()
            .UseTpcMappingStrategy(); // каноничнее использовать TPT, но из-за TableName в EF с этой стратегией проблемы.
                                      // Оставляем как есть, правим в месте создания/изменения access.
        #endregion

        modelBuilder.Entity<DataSource>()
            .Property(s => s.Category).HasDefaultValue(DataSourceCategory.Usual).HasSentinel(DataSourceCategory.Unspecified);
        // Configured by name as a nullable bool, with a database default and a column comment. A
        // null value is left out of the INSERT, so the column gets true; an explicit false is sent
        // and stored. The Category property above works the same way: Unspecified is its sentinel,
        // so a new DataSource left at Unspecified is stored as Usual.
        modelBuilder.Entity<DataSource>()
            .Property(typeof(bool?), nameof(DataSource.IsDirect)).HasDefaultValue(true).HasComment("Obsolete. BI-2778.");
          
        // Like DataSet.CreateDate, a missing value on insert becomes the database's now().
        modelBuilder.Entity<DataSource>()
            .Property(d => d.CreateDate)
            .HasDefaultValueSql("now()");

        modelBuilder.Entity<DataSource>(entity =>
        {
            // Allows any AccessDataType for Excel sources and requires Execute for every other
            // category. The enum values are cast to int into the SQL text, so renumbering
            // DataSourceCategory.Excel or DataSourceAccessDataType.Execute changes the constraint
            // and needs a migration.
            entity.ToTable(t => t.HasCheckConstraint("PK_AccessDataType",
                $"(\"{nameof(DataSource.Category)}\" = {(int)DataSourceCategory.Excel}) OR " +
                $"(NOT \"{nameof(DataSource.Category)}\" = {(int)DataSourceCategory.Excel} AND " +
                $"\"{nameof(DataSource.AccessDataType)}\" = {(int)DataSourceAccessDataType.Execute})"));
        });

        // DataSource names must be unique.
        modelBuilder.Entity<DataSource>()
            .HasIndex(x => x.Name)
            .IsUnique();

        // Seed row with Id 1 that migrations insert and keep up to date. Changing CurrentVersion
        // here makes the next migration emit an update of that row.
        var dataSeedApplicationVersion = new List<AppVersion>()
        {
            new()
            {
                Id = 1,
                CurrentVersion = "1.23.119"
            }
        };
        modelBuilder.Entity<AppVersion>()
            .HasData(dataSeedApplicationVersion);
        // Non-unique index for lookups by Hash.
        modelBuilder.Entity<AccessRelationship>()
            .HasIndex(x=>x.Hash);
        
        // Composite index over the usual access-check columns. IncludeProperties adds
        // SecurityRuleId as a PostgreSQL INCLUDE column, so a query filtered on these four columns
        // can read the rule id from the index alone.
        modelBuilder.Entity<AccessRelationship>()
            .HasIndex(x => new {x.UserId, x.ResourceId, x.Resource, x.AllowOperation})
            .IncludeProperties(x=>x.SecurityRuleId);
        // Each access token value may appear on only one UserToken row.
        modelBuilder.Entity<UserToken>()
            .HasIndex(x => x.AccessToken)
            .IsUnique();

        #region AutoSavedDashboardData
        // The relationship has no navigation on either side. Deleting a Dashboard deletes its
        // auto-saved data.
        modelBuilder.Entity<AutoSavedDashboardData>()
            .HasOne<Dashboard>()
            .WithMany()
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
        #endregion
        
        #region Restrictions
        // Restrictions are removed together with their Application.
        modelBuilder.Entity<Restriction>()
            .HasOne<Application>(x => x.Application)
            .WithMany()
            .HasForeignKey(x => x.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade);
        #endregion

        #region ExternalAccess

        // Connector names are unique.
        modelBuilder.Entity<UserConnector>()
            .HasIndex(x => x.Name)
            .IsUnique();
        modelBuilder.Entity<LdapUserConnectorSetting>();
        modelBuilder.Entity<UserConnectorReference>();
        
        // Many-to-many between Group and UserConnector with no navigation properties.
        // GroupConnectorReference is the explicit join entity.
        modelBuilder.Entity<Group>()
            .HasMany<UserConnector>()
            .WithMany()
            .UsingEntity<GroupConnectorReference>();
        #endregion
        
        
        #region Приложения
        // Non-unique index on ExternalId, which gets its value from the database default
        // configured below.
        modelBuilder.Entity<Application>()
            .HasIndex(a => a.ExternalId);

        // gen_random_uuid() is a built-in PostgreSQL function, so each inserted Application
        // without an ExternalId gets a fresh random UUID.
        modelBuilder.Entity<Application>()
            .Property(a => a.ExternalId)
            .HasDefaultValueSql("gen_random_uuid()");
        #endregion
        
        // Each lambda declares one index on ApplicationDataSource: one on ApplicationId, one on
        // DataSourceId, and a unique one on the pair, so a data source is linked to a given
        // application at most once.
        modelBuilder.Entity<ApplicationDataSource>()
            .AddIndex(x => x.HasIndex(c => c.ApplicationId))
            .AddIndex(x => x.HasIndex(c => c.DataSourceId))
            .AddIndex(x => x.HasIndex(c => new
            {
                c.ApplicationId,
                c.DataSourceId
            })
                .IsUnique());

        // SharedResource can point at a directory, an application, a dashboard or a dashboard
        // item. Each of these four relationships cascades, so deleting any of those owners removes
        // its share rows.
        modelBuilder.Entity<Directory>()
            .HasMany<SharedResource>()
            .WithOne()
            .HasForeignKey(x => x.DirectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Application>()
            .HasMany<SharedResource>()
            .WithOne()
            .HasForeignKey(x => x.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Dashboard>()
            .HasMany<SharedResource>()
            .WithOne()
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<DashboardItem>()
            .HasMany<SharedResource>()
            .WithOne(x => x.DashboardItem)
            .HasForeignKey(x => x.DashboardItemId)
            .OnDelete(DeleteBehavior.Cascade);

        // At most one drill state per field within a dashboard item.
        modelBuilder.Entity<DashboardItemDrillState>()
            .HasIndex(e => new { e.DashboardItemFieldId, e.DashboardItemId })
            .IsUnique();

        #region Почтовые отчёты
        // Email reports cascade from their directory, application and dashboard in the same way as
        // shared resources. Their logs cascade from the report, so deleting a dashboard also
        // removes its reports' logs.
        modelBuilder.Entity<Directory>()
            .HasMany<EmailReport>()
            .WithOne()
            .HasForeignKey(x => x.DirectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Application>()
            .HasMany<EmailReport>()
            .WithOne()
            .HasForeignKey(x => x.ApplicationId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Dashboard>()
            .HasMany<EmailReport>()
            .WithOne()
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<EmailReport>()
            .HasMany<EmailReportLog>()
            .WithOne()
            .HasForeignKey(x => x.EmailReportId)
            .OnDelete(DeleteBehavior.Cascade);

        #endregion

        // Deleting an admin security rule deletes the admin access relationships that came from
        // it.
        modelBuilder.Entity<AdminSecurityRule>()
            .HasMany<AdminAccessRelationship>()
            .WithOne(x => x.AdminSecurityRule)
            .HasForeignKey(x => x.AdminSecurityRuleId)
            .OnDelete(DeleteBehavior.Cascade);

        // Non-unique lookup index for checking one user's permissions on an admin page and
        // operation.
        modelBuilder.Entity<AdminAccessRelationship>()
            .HasIndex(x => new{x.UserId, x.AdminPageKey, x.AllowOperation});

        // Many-to-many between Application and Visualization. ApplicationVisualization is the join
        // entity type.
        modelBuilder.Entity<Application>()
            .HasMany(x => x.Visualizations)
            .WithMany(x => x.Applications)
            .UsingEntity(typeof(ApplicationVisualization));
        // As with DataSource.Category, a new Visualization whose GraphType is Unspecified is
        // inserted without that column, so the database stores js.
        modelBuilder.Entity<Visualization>()
            .Property(x => x.GraphType)
            .HasDefaultValue(GraphType.js)
            .HasSentinel(GraphType.Unspecified);

        #region Загрузка данных UserConnector'a по расписанию
        // One-to-one between a user connector and its load schedule. The foreign key side is left
        // to EF conventions.
        modelBuilder.Entity<UserConnectorLoadScheduler>()
            .HasOne(x => x.UserConnector)
            .WithOne(x => x.LoadScheduler);
        #endregion
        
        // Self-reference that builds a tree of dashboard items through ParentItemId. Only the
        // ChildItems navigation exists; there is no navigation to the parent.
        modelBuilder.Entity<DashboardItem>()
            .HasOne<DashboardItem>()
            .WithMany(x => x.ChildItems)
            .HasForeignKey(x => x.ParentItemId);
        
        #region ActiveDirectory

        // The ticket creation time defaults to the database's now() on insert.
        modelBuilder.Entity<UserKerberosTicket>()
            .Property(x => x.DateCreated)
            .HasDefaultValueSql("now()");

        #endregion

        #region ConditionalFormat

        // Deleting the target field deletes the conditional formats aimed at it.
        modelBuilder.Entity<DashboardItemConditionalFormat>()
            .HasOne(cf => cf.TargetField)
            .WithMany()
            .HasForeignKey(cf => cf.TargetFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        #endregion
        #region ConditionalFormattingRule

        // MinField and MaxField are each one-to-one with the foreign key on the rule. EF therefore
        // gives MinFieldId and MaxFieldId unique indexes, so one field can serve as the min field
        // of only one rule and as the max field of only one rule.
        modelBuilder.Entity<DashboardItemConditionalFormattingRule>()
            .HasOne(x => x.MinField)
            .WithOne()
            .HasForeignKey<DashboardItemConditionalFormattingRule>(x => x.MinFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DashboardItemConditionalFormattingRule>()
            .HasOne(x => x.MaxField)
            .WithOne()
            .HasForeignKey<DashboardItemConditionalFormattingRule>(x => x.MaxFieldId)
            .OnDelete(DeleteBehavior.Cascade);

        #endregion

        #region CustomValuesConfig
        // Deleting the expression keeps the custom values config and sets its ExpressionId to
        // null.
        modelBuilder.Entity<CustomValuesConfig>()
            .HasOne(c => c.Expression)
            .WithMany()
            .HasForeignKey(c => c.ExpressionId)
            .OnDelete(DeleteBehavior.SetNull);
        // One index on DashboardItemId and a unique one on (DashboardItemId, Type), so a dashboard
        // item has at most one config of each Type.
        modelBuilder.Entity<CustomValuesConfig>()
            .AddIndex(x => x.HasIndex(c => c.DashboardItemId))
            .AddIndex(x => x.HasIndex(c => new
            {
                c.DashboardItemId,
                c.Type
            }).IsUnique());

        #endregion

        #region DataTransferJob

        // Cascade chain: deleting an EtlTable deletes its transfer job infos, and each job info
        // deletes its logs (next statement).
        modelBuilder.Entity<DataTransferJobInfo>()
            .HasOne<EtlTable>(x => x.EtlTable)
            .WithMany(x => x.DataTransferJobInfos)
            .HasForeignKey(x => x.EtlTableId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<DataTransferLog>()
            .HasOne<DataTransferJobInfo>(p => p.DataTransferJobInfo)
            .WithMany(t => t.DataTransferLogs)
            .HasForeignKey(x => x.DataTransferJobInfoId)
            .OnDelete(DeleteBehavior.Cascade);

        // удаление \0 из полей типа text котьорые не могут быть преобразованны в utf8
        modelBuilder.Entity<DataTransferJobInfo>()
            .Property(jobInfo => jobInfo.Comment)
            .HasConversion(
                v => v.Replace("\0", ""),
                v => v);

        // Same one-way conversion as for Comment, applied to the log text. On write "a\0b" is
        // stored as "ab", and on read the stored text comes back unchanged.
        modelBuilder.Entity<DataTransferLog>()
            .Property(jobLog => jobLog.Log)
            .HasConversion(
                v => v.Replace("\0", ""),
                v => v);

        #region DataTransferAudit

        // One LogStorage owns many size-history rows through LogStorageId.
        modelBuilder.Entity<LogStorage>().HasMany<HistoryLogStorageSize>().WithOne(c => c.LogStorage)
            .HasForeignKey(x => x.LogStorageId);
        
        // Only one LogStorage row per Type.
        modelBuilder.Entity<LogStorage>()
            .HasIndex(c => c.Type)
            .IsUnique();

        #endregion
        


        #endregion

        #region Plugins

        // One-to-one with the foreign key on GeoServerSetting. Each GeoServer has at most one
        // settings row.
        modelBuilder.Entity<GeoServerSetting>()
            .HasOne(gs => gs.Server)
            .WithOne()
            .HasForeignKey<GeoServerSetting>(x => x.GeoServerId);

        #endregion

        #region DataConfigs

        // Exactly one of the two shelf foreign keys must be set. A row with only
        // DashboardItemDimensionId passes; a row with both or neither fails.
        modelBuilder.Entity<DashboardItemField>().ToTable(x => x.HasCheckConstraint("CK_DashboardItemFields_OneShelfFk",
            "\"DashboardItemMeasureId\" is null and \"DashboardItemDimensionId\" is not null or \"DashboardItemMeasureId\" is not null and \"DashboardItemDimensionId\" is null"));
        // System fields must have a null Order, and non-system fields must have one. Because
        // PostgreSQL unique indexes treat nulls as distinct, the unique (DashboardItemId, Order,
        // Type) index further down lets one item hold many system fields.
        modelBuilder.Entity<DashboardItemField>().ToTable(x => x.HasCheckConstraint("CK_DashboardItemFields_ObligatoryOrderForNonSystemFields",
            "\"IsSystem\" = true and \"Order\" is null or \"IsSystem\" = false and \"Order\" is not null"));

        #endregion

        #region DataConfigsAdditional

        #region ConditionalFormats

        // TPC for the abstract conditional-format base, so each concrete format type has its own
        // table. The rule and conditional-display bases below use the same strategy.
        modelBuilder.Entity<ConditionalFormat>()
            .UseTpcMappingStrategy();

        #endregion

        #region CNDTLFORMATTINGRULE

        modelBuilder.Entity<ConditionalFormattingRule>()
            .UseTpcMappingStrategy();

        #endregion

        #region CNDTLDISPLAY

        modelBuilder.Entity<ConditionalDisplay>()
            .UseTpcMappingStrategy();
        #endregion
        
        #region ViewSettings

        // SelectedTabIndex and SortOrder both default to 0 in the database. The two check
        // constraints that follow reject negative values written later.
        modelBuilder.Entity<DashboardItemContainerViewSetting>()
            .Property(x => x.SelectedTabIndex)
            .HasDefaultValue(0);
        modelBuilder.Entity<DashboardItemContainerViewSetting>()
            .Property(x => x.SortOrder)
            .HasDefaultValue(0);
        modelBuilder.Entity<DashboardItemContainerViewSetting>().ToTable(x => x.HasCheckConstraint(
            "CHK_DashboardItemContainerViewSettings_MinSelectedTabIndex",
            "\"SelectedTabIndex\" >= 0"));
        modelBuilder.Entity<DashboardItemContainerViewSetting>().ToTable(x => x.HasCheckConstraint(
            "CHK_DashboardItemContainerViewSettings_MinSortOrder",
            "\"SortOrder\" >= 0"));

        modelBuilder.Entity<DashboardItemPivotViewSettings>()
            .Property(x => x.OpenColumns);
        modelBuilder.Entity<DashboardItemPivotViewSettings>()
            .Property(x => x.OpenRows);
        // Defaults the database applies when an insert leaves these pivot settings out. Index gets
        // -1, the others false or 0.
        modelBuilder.Entity<DashboardItemPivotViewSettings>()
            .Property(x => x.MeasuresInRows)
            .HasDefaultValue(false);
        modelBuilder.Entity<DashboardItemPivotViewSettings>()
            .Property(x => x.MaxDrillLevelColumns)
            .HasDefaultValue(0);
        modelBuilder.Entity<DashboardItemPivotViewSettings>()
            .Property(x => x.MaxDrillLevelRows)
            .HasDefaultValue(0); ;
        modelBuilder.Entity<DashboardItemPivotViewSettings>()
            .Property(x => x.Index)
            .HasDefaultValue(-1);
        
        #endregion
        #region FieldDataSettings
        
        // Explicit table names. The KPI and pivot data settings use names that match their DbSet
        // property names rather than their class names.
        modelBuilder.Entity<DashboardItemFieldBaseDataSettings>()
            .ToTable(nameof(DashboardItemFieldBaseDataSettings));
        modelBuilder.Entity<DashboardItemFieldKpiDataSettings>()
            .ToTable("DashboardItemKpiDataSettings");
        modelBuilder.Entity<DashboardItemFieldPivotDataSettings>()
            .ToTable("DashboardItemPivotDataSettings");

        #endregion

        #endregion

        #region BackgroundProcess

        // Subscriptions and artefacts each belong to one background process through
        // BackgroundProcessId.
        modelBuilder.Entity<BackgroundProcess>()
            .HasMany(bp => bp.Subscriptions)
            .WithOne(bps => bps.BackgroundProcess)
            .HasForeignKey(bps => bps.BackgroundProcessId);

        modelBuilder.Entity<BackgroundProcess>()
            .HasMany(bp => bp.Artefacts)
            .WithOne(bpa => bpa.BackgroundProcess)
            .HasForeignKey(bpa => bpa.BackgroundProcessId);

        #endregion

        #region SlaveDatasets

        // Unique index over TreeId, ParentId and Id. It also gives an index for looking up the
        // nodes of a tree by TreeId.
        modelBuilder.Entity<SubDatasetTreeNode>()
            .HasIndex(subDatasetNode =>
                new
                {
                    subDatasetNode.TreeId, subDatasetNode.ParentId, subDatasetNode.Id
                })
            .IsUnique();

        // Optional parent link with NoAction. The database neither cascades nor nulls child rows,
        // so deleting a node that still has children fails unless those children are deleted or
        // re-parented first.
        modelBuilder.Entity<SubDatasetTreeNode>()
            .HasOne(e => e.Parent)
            .WithMany()
            .HasForeignKey(e => e.ParentId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.NoAction);

        // Optional one-to-one with the foreign key on the node. DatasetId gets a unique index, so
        // a dataset is attached to at most one node, while many nodes may have a null DatasetId.
        modelBuilder.Entity<SubDatasetTreeNode>()
            .HasOne(e => e.Dataset)
            .WithOne()
            .HasForeignKey<SubDatasetTreeNode>(e => e.DatasetId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.NoAction);

        // The second tuple element is passed where both HasSequence and
        // GenerateObtainNextSequenceValueOperation expect a schema. For SubDatasetTreeId it is
        // null, so the sequence lives in the default schema.
        var (sequenceName, sequenceFunction) = GetSequenceParams(ContextSequences.SubDatasetTreeId);
        modelBuilder.HasSequence<int>(sequenceName, sequenceFunction)
            .StartsAt(1);
        // The TreeId default is the provider's next-value expression for the sequence above. A
        // node inserted without a TreeId starts a new tree numbered from the sequence; a node
        // inserted with an explicit TreeId keeps it. GetNexSequenceValueAsync reads the same
        // sequence, so an id fetched there won't collide with a later default.
        modelBuilder.Entity<SubDatasetTreeNode>()
            .Property(e => e.TreeId)
            .HasDefaultValueSql(UpdateSqlGenerator.GenerateObtainNextSequenceValueOperation(sequenceName, sequenceFunction));

        #endregion 

        #region NewLoadScheduler

        // Each concrete load scheduler type gets its own table. DataSetLoadScheduler additionally
        // points its IncrementalFieldId at a DataSetField, with no navigation on either side.
        modelBuilder.Entity<EtlTableLoadScheduler>().UseTpcMappingStrategy();
        modelBuilder.Entity<DataSetLoadScheduler>().HasOne<DataSetField>().WithMany()
            .HasForeignKey(x => x.IncrementalFieldId);

        #endregion

        #region DashboardItemAction

        // All action types share one table. The discriminator column, named
        // DashboardItemActionType, stores the enum value that selects the CLR type:
        // ExternalNavigate for the base type, Bookmark and Navigate for the two subtypes.
        modelBuilder.Entity<DashboardItemAction>().UseTphMappingStrategy()
            .HasDiscriminator<DashboardItemActionType>(nameof(DashboardItemActionType))
            .HasValue<DashboardItemAction>(DashboardItemActionType.ExternalNavigate)
            .HasValue<DashboardItemBookmarkAction>(DashboardItemActionType.Bookmark)
            .HasValue<NavigationAction>(DashboardItemActionType.Navigate);

        // The foreign key to the target dashboard comes from conventions. Deleting that dashboard
        // deletes the navigation actions pointing at it.
        modelBuilder.Entity<NavigationAction>()
            .HasOne<Dashboard>(x => x.Dashboard)
            .WithMany()
            .OnDelete(DeleteBehavior.Cascade);

        // An action belongs to button or image view settings, and deleting either parent deletes
        // its actions.
        modelBuilder.Entity<DashboardItemAction>()
            .HasOne(x => x.DashboardItemButtonViewSettings)
            .WithMany()
            .HasForeignKey(x => x.DashboardItemButtonViewSettingsId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<DashboardItemAction>()
            .HasOne(x => x.DashboardItemImageViewSettings)
            .WithMany()
            .HasForeignKey(x => x.DashboardItemImageViewSettingsId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<DashboardItemAction>()
            .HasOne(x => x.DashboardItemImageViewSettings)
            .WithMany()
            .HasForeignKey(x => x.DashboardItemImageViewSettingsId)
            .OnDelete(DeleteBehavior.Cascade);

        // The literals 0, 1 and 2 are compared with the stored discriminator, so they must stay in
        // step with the numeric values of DashboardItemActionType. A type-0 row needs a bookmark
        // and no dashboard, a type-1 row needs a dashboard and no bookmark, and a type-2 row needs
        // neither.
        modelBuilder.Entity<DashboardItemAction>().ToTable(
            t => t.HasCheckConstraint("CHK_DashboardItemActions",
            @"
                (""DashboardItemActionType"" = 0 AND ""FilterBookmarkId"" IS NOT NULL AND ""DashboardId"" IS NULL) OR
                (""DashboardItemActionType"" = 1 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NOT NULL) OR
                (""DashboardItemActionType"" = 2 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NULL)
            "));

        // Deleting a filter bookmark deletes the bookmark actions that use it.
        modelBuilder.Entity<DashboardItemBookmarkAction>()
            .HasOne(x => x.FilterBookmark)
            .WithMany()
            .HasForeignKey(x => x.FilterBookmarkId)
            .OnDelete(DeleteBehavior.Cascade);

        // Every action must be attached to a button or to an image view setting; a row with both
        // ids null is rejected.
        modelBuilder.Entity<DashboardItemAction>().ToTable(t => t.HasCheckConstraint("CHK_Graph_Check"," \"DashboardItemButtonViewSettingsId\" is not null OR " +
                                                                                                        " \"DashboardItemImageViewSettingsId\" is not null"));

        #endregion

        #region TotalMode

        // A TotalForReferenceLine row needs a DashboardItemFieldId, and a TotalForColumn row must
        // not have one. Any other ModeType value fails both branches and is rejected.
        modelBuilder.Entity<TotalModeDataSettings>().ToTable(t => t.HasCheckConstraint("CHK_Total_Mode_TypeCheck",
            $"(\"ModeType\" = {(int)TotalModeType.TotalForReferenceLine} AND \"DashboardItemFieldId\" IS NOT NULL) OR " +
            $"(\"ModeType\" = {(int)TotalModeType.TotalForColumn} AND \"DashboardItemFieldId\" IS NULL)"));

        // Deleting the referenced field deletes its total mode settings.
        modelBuilder.Entity<TotalModeDataSettings>()
            .HasOne(totalMode => totalMode.DashboardItemField)
            .WithMany()
            .HasForeignKey(totalMode => totalMode.DashboardItemFieldId)
            .OnDelete(DeleteBehavior.Cascade);

        #endregion

        #region FavoriteBookmarks

        // Bookmarks are owned by their dashboard and cascade with it.
        modelBuilder.Entity<FilterBookmark>()
            .HasOne(x => x.Dashboard)
            .WithMany(x => x.FilterBookmarks)
            .HasForeignKey(x => x.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);
        #endregion
        
        #region ReferenceLines
        
        // Deleting the value field deletes its line settings, and deleting the title field deletes
        // its mark settings.
        modelBuilder.Entity<LineSettings>()
            .HasOne(x => x.ValueField)
            .WithMany()
            .HasForeignKey(x => x.ValueFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        
        modelBuilder.Entity<MarkSettings>()
            .HasOne(x => x.ConditionalTitleField)
            .WithMany()
            .HasForeignKey(x => x.ConditionalTitleFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        
        #endregion
        
        #region ApplicationViewSettings
        // A theme is required. Deleting a Theme deletes every ApplicationViewSettings row that
        // selected it.
        modelBuilder.Entity<ApplicationViewSettings>()
            .HasOne(x => x.SelectedTheme)
            .WithMany()
            .HasForeignKey(x => x.SelectedThemeId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();
        #endregion
        
        #region FavouriteDashboards
        // A user can mark a dashboard as favourite only once.
        modelBuilder.Entity<FavouriteDashboard>()
            .HasIndex(f => new { f.UserId, f.DashboardId })
            .IsUnique();
        #endregion

        #region MetaInformation
        
        // One-to-one with the foreign key on the table meta information, which points to its
        // DataSetMetaInformation.
        modelBuilder.Entity<DataSetMetaInformation>()
            .HasOne(d => d.DataSetTableMetaInformation)
            .WithOne(d => d.DataSetMetaInformation)
            .HasForeignKey<DataSetTableMetaInformation>(d => d.DataSetMetaInformationId);

        #endregion
        
        #region Indexes
        // Together with the Order check constraint above, this makes Order unique per item and
        // Type for non-system fields only.
        modelBuilder.Entity<DashboardItemField>()
            .HasIndex(e => new { e.DashboardItemId, e.Order, e.Type })
            .IsUnique();
        // Deleting a data set field keeps the dimension and clears its DataSetFieldId; deleting an
        // expression does the same for a measure's ExpressionId.
        modelBuilder.Entity<DashboardItemDimension>()
            .HasOne(x => x.DataSetField)
            .WithMany()
            .HasForeignKey(x => x.DataSetFieldId)
            .OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<DashboardItemMeasure>()
            .HasOne(x => x.Expression)
            .WithMany()
            .HasForeignKey(x => x.ExpressionId)
            .OnDelete(DeleteBehavior.SetNull);
        // A sort is removed together with its target field.
        modelBuilder.Entity<DashboardItemSort>()
            .HasOne(x => x.TargetField)
            .WithMany()
            .HasForeignKey(x => x.TargetFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        // The same child expression can be nested in a parent only once, and an expression
        // references a given data set field only once.
        modelBuilder.Entity<NestedExpressionReference>()
            .HasIndex(e => new { e.ParentId, e.ChildId })
            .IsUnique();
        modelBuilder.Entity<ExpressionFieldReference>()
            .HasIndex(e => new { e.DataSetFieldId, e.ExpressionId })
            .IsUnique();
        // Unique on ExpressionId alone, so an expression can be attached to at most one
        // application.
        modelBuilder.Entity<ExpressionApplicationReference>()
            .HasIndex(e => e.ExpressionId)
            .IsUnique();
        #endregion

        // Shared SQL for two check constraints that forbid a relationship joining a field to
        // itself.
        var chkDifferenceLeftFieldIdAndRightFieldId = @"""LeftFieldId"" != ""RightFieldId""";
        
        // Each concrete relationship type has its own table. That is why every unique index below
        // is given an explicit name instead of relying on generated ones.
        modelBuilder.Entity<ModelRelationshipBase>().UseTpcMappingStrategy();
        modelBuilder.Entity<ModelRelationshipRaw>()
            .HasIndex(x => new{x.ApplicationId, x.LeftFieldId, x.RightFieldId}, "IX_ModelRelationshipsRaw_AppId_LfId_RfId")
            .IsUnique();
        modelBuilder.Entity<ModelRelationshipShadowPreview>()
            .HasIndex(x => new{x.ApplicationId, x.LeftFieldId, x.RightFieldId}, "IX_ModelRelationshipsShadowPreview_AppId_LfId_RfId")
            .IsUnique();
        modelBuilder.Entity<ModelRelationshipShadowPreview>()
                .ToTable(t=>t.HasCheckConstraint($"CHK_Difference_LfId_And_RfId_Check_Shadow_Preview", chkDifferenceLeftFieldIdAndRightFieldId));
        modelBuilder.Entity<ModelRelationshipShadow>()
            .HasIndex(x => new{x.ApplicationId, x.LeftFieldId, x.RightFieldId}, "IX_ModelRelationshipsShadow_AppId_LfId_RfId")
            .IsUnique();
        modelBuilder.Entity<ModelRelationshipShadow>()
            .ToTable(t=>t.HasCheckConstraint($"CHK_Difference_LfId_And_RfId_Check_Shadow", chkDifferenceLeftFieldIdAndRightFieldId));
        // One-to-one with the foreign key on the relationship, so a shadow table serves at most
        // one relationship. Restrict blocks deleting a ShadowTableInfo while a relationship still
        // references it.
        modelBuilder.Entity<ModelRelationshipShadow>()
            .HasOne(mrs => mrs.ShadowTable)
            .WithOne(st => st.ModelRelationship)
            .HasForeignKey<ModelRelationshipShadow>(x=>x.ShadowTableId)
            .OnDelete(DeleteBehavior.Restrict);

        // At most one relationship row per section access table.
        modelBuilder.Entity<SectionAccessTableRelationship>()
            .HasIndex(x => new {x.SectionAccessTableId}).IsUnique();
        
        // Security rule names are unique.
        modelBuilder.Entity<SecurityRule>()
            .HasIndex(x => x.Name)
            .IsUnique();

        // Defaults the database applies when an insert omits these values: false for
        // UsedNewQueryBuilder, and NotStarted for ModelState on the next statement.
        modelBuilder.Entity<Application>()
            .Property(x => x.UsedNewQueryBuilder)
            .HasDefaultValue(false);

        modelBuilder.Entity<Application>()
            .Property(x => x.ModelState)
            .HasDefaultValue(ModelState.NotStarted);
    }

    /// <summary>
    /// Used both by OnModelCreating, for the TreeId default, and by GetNexSequenceValueAsync. Both
    /// therefore get the same provider-specific next-value SQL.
    /// </summary>
    private IUpdateSqlGenerator UpdateSqlGenerator => _updateSqlGenerator 
                                                      ?? this.GetService<IUpdateSqlGenerator>();

    /// <summary>
    /// Builds "SELECT" plus the provider's next-value expression, then runs it on the raw
    /// DbConnection, outside EF change tracking. It opens the connection itself and closes it
    /// afterwards. Each call uses up one sequence value even if the caller never stores it.
    /// PostgreSQL returns the value as bigint, and Convert.ToInt32 narrows it to int.
    /// </summary>
    public async Task<int> GetNexSequenceValueAsync(ContextSequences sequence, CancellationToken cToken = new())
    {
        var (sequenceName, sequenceFunction) = GetSequenceParams(sequence);
        var sql = "SELECT " + UpdateSqlGenerator.GenerateObtainNextSequenceValueOperation(sequenceName, sequenceFunction);
        var connection = Database.GetDbConnection();
        await connection.OpenAsync(cToken);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var scalar = await cmd.ExecuteScalarAsync(cToken);
        await connection.CloseAsync();
        return Convert.ToInt32(scalar);
    }
    /// <summary>
    /// Every member needs a matching case in GetSequenceParams; a member without one makes that
    /// method throw ArgumentException.
    /// </summary>
    public enum ContextSequences
    {
        SubDatasetTreeId,
    }
    
    /// <summary>
    /// Maps a sequence to its name and to the value passed as the schema argument. SubDatasetTreeId
    /// yields "SubDatasetsTreeId" with null; any other value throws ArgumentException naming the
    /// sequence.
    /// </summary>
    private static (string SequenceName, string? SequenceFunction) GetSequenceParams(ContextSequences sequence)
    {
        return sequence switch
        {
            ContextSequences.SubDatasetTreeId => ("SubDatasetsTreeId", null),
            _ => throw new ArgumentException($"Sequence parameters for '{sequence}' is not present.", nameof(sequence))
        };
    }
}
