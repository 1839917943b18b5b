/*
 * Loads and holds one application's model metadata for the caller: its formulas, variables,
 * relationships (plain and shadow), data set fields, dashboard item fields, data sets, data
 * source, section access tables, enabled restrictions, relationship type and directory. A caller
 * first calls one InitializeAsync overload, by external Guid or internal int id. That overload
 * resolves a small ApplicationDTO through one cache entry, then hands it to
 * InitializeInternalAsync, which gets or builds a full CachedApplicationData snapshot under a
 * second key. ApplyCachedData then copies the snapshot onto the read-only properties. All entries
 * for one application are tagged with its internal id as a string, and an unknown application
 * leaves every collection empty.
 */
using AutoMapper;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.Application;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.Formulas;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.Restrictions;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.DTOs.Variables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DashboardDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Restrictions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Repositories.Interfaces.Restrictions;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Options;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.ApplicationServices;


/// <summary>
///  Класс контейнер данных приложения
/// </summary>
public sealed class ApplicationDataContainer : IApplicationDataContainer
{
    /// <summary>
    /// Key prefixes for the three kinds of cache entry: the full snapshot, the application looked
    /// up by Guid, and the application looked up by int id. Distinct prefixes stop a Guid key and
    /// an int key from ever colliding.
    /// </summary>
    const string CACHE_KEY_PREFIX = "ApplicationDataContainer";
    const string APPLICATION_BY_EXTERNAL_ID_CACHE_KEY_PREFIX = "ApplicationByExternalId";
    const string APPLICATION_BY_INTERNAL_ID_CACHE_KEY_PREFIX = "ApplicationByInternalId";
    /// <summary>
    /// Shared by most loaders below, so their queries must run one at a time on this context.
    /// </summary>
    readonly ZaldeTecDatabaseContext _db;
    readonly IGetExpressionService _getExpressionService;
    readonly IDashboardItemFieldRepository _dashboardItemFieldRepository;
    readonly IDwhService _dwhService;
    readonly IDeterminableRelationshipTypeInModel _modelTypeService;
    readonly ISectionAccessTableRepository _sectionAccessTableRepository;
    private readonly IRestrictionRepository _restrictionRepository;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
    /// <summary>
    /// Every cache entry of this class goes through this single cache obtained from the provider.
    /// </summary>
    private readonly ICacheService _cache;
    /// <summary>
    /// Only InternalDbExpirationInMinutes is read, once per InitializeAsync call, and it is used as
    /// the lifetime of both entries that call touches.
    /// </summary>
    private readonly MemoryCacheSettings _memoryCacheSettings;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="db">Контекст БД</param>
    /// <param name="cacheProvider">Провайдер кеширования</param>
    /// <param name="getExpressionService">Сервис формул</param>
    /// <param name="memoryCacheOptions">Настройки кеширования в памяти сервера</param>
    /// <param name="dashboardItemFieldRepository">Репозиторий полей элементов дашборда</param>
    /// <param name="dwhService">Сервис DWH</param>
    /// <param name="modelTypeService">Сервис определения used тип связи в моделе</param>
    /// <param name="sectionAccessTableRepository">Репозиторий таблица доступов для приложения</param>
    public ApplicationDataContainer
        (
            ZaldeTecDatabaseContext db,
            ICacheProvider cacheProvider,
            IGetExpressionService getExpressionService,
            IOptions<MemoryCacheSettings> memoryCacheOptions,
            IDashboardItemFieldRepository dashboardItemFieldRepository,
            IDwhService dwhService,
            IDeterminableRelationshipTypeInModel modelTypeService,
            ISectionAccessTableRepository sectionAccessTableRepository,
            IRestrictionRepository restrictionRepository,
            ITraceEventsLogger<TraceEventsLog> traceLogger
        )
    {
        _db = db;
        _getExpressionService = getExpressionService;
        _dashboardItemFieldRepository = dashboardItemFieldRepository;
        _dwhService = dwhService;
        _modelTypeService = modelTypeService;
        _sectionAccessTableRepository = sectionAccessTableRepository;
        _restrictionRepository = restrictionRepository;
        _traceLogger = traceLogger;
        // The named cache "DbContext" is requested once per container instance.
        _cache = cacheProvider.GetCache("DbContext");
        _memoryCacheSettings = memoryCacheOptions.Value;
    }

    /// <summary>
    /// Like the other properties, this is written only by ApplyCachedData and stays unset until an
    /// InitializeAsync overload has completed. It is null when no application row matched the id.
    /// </summary>
    public ApplicationDTO? Application { get; private set; }

    public IEnumerable<FormulaDTO> Formulas { get; private set; }

    public IEnumerable<VariableDTO> Variables { get; private set; }

    public IEnumerable<ModelRelationshipDTO> ModelRelationships { get; private set; }

    public IEnumerable<ShadowModelRelationshipDTO> ShadowModelRelationships { get; private set; }

    public IEnumerable<DataSetFieldDTO> DataSetFields { get; private set; }

    /// <summary>
    /// Fields of every dashboard item on every dashboard of the application, as returned by the
    /// dashboard item field repository.
    /// </summary>
    public IEnumerable<IFieldRepositoryModel> DashboardItemFields { get; private set; }

    public IEnumerable<ApplicationDataSetDTO> DataSets { get; private set; }

    /// <summary>
    /// Always a copy made in ApplyCachedData, never the instance held in the cache. It is null when
    /// the application was not found.
    /// </summary>
    public DataSource DataSource { get; private set; }

    public IEnumerable<SectionAccessTableDTO> SectionAccessTables { get; private set; }

    public IEnumerable<RestrictionDTO> Restrictions { get; private set; }

    public RelationshipTypeUsedInModel UsedRelationshipType { get; private set; }

    public DirectoryCachedDTO Directory { get; private set; }

    /// <summary>
    /// Snapshot type stored in the cache under GetCacheKey. It uses concrete lists and required
    /// init-only members, so a snapshot can only be created with every part filled.
    /// </summary>
    private sealed class CachedApplicationData
    {
        public required ApplicationDTO? Application { get; init; }
        public required List<FormulaDTO> Formulas { get; init; }
        public required List<VariableDTO> Variables { get; init; }
        public required List<ModelRelationshipDTO> ModelRelationships { get; init; }
        public required List<ShadowModelRelationshipDTO> ShadowModelRelationships { get; init; }
        public required List<DataSetFieldDTO> DataSetFields { get; init; }
        public required List<IFieldRepositoryModel> DashboardItemFields { get; init; }
        public required List<ApplicationDataSetDTO> DataSets { get; init; }
        public required DataSource DataSource { get; init; }
        public required List<SectionAccessTableDTO> SectionAccessTables { get; init; }
        public required List<RestrictionDTO> Restrictions { get; init; }
        public required RelationshipTypeUsedInModel UsedRelationshipType { get; init; }
        public required ZaldeTec.DTOs.DirectoriesDTOs.DirectoryCachedDTO Directory { get; init; }
    }

    /// <summary>
    /// Two-step lookup: first Guid to ApplicationDTO under an ApplicationByExternalId key, then the
    /// shared InitializeInternalAsync, which works from the internal Id found here.
    /// </summary>
    public async Task InitializeAsync(Guid applicationId, CancellationToken cToken)
    {
        var expiration = _memoryCacheSettings.InternalDbExpirationInMinutes;

        var application = await _cache.GetOrSetAsync(
            GetApplicationByExternalIdCacheKey(applicationId),
            async (ctx, token) =>
            {
                var cachedApplication = await GetApplicationAsync(applicationId, token);
                // The tag is only known after the lookup, so it is set from inside the factory. It
                // uses the internal Id, the same tag the int overload and the snapshot use. When
                // no row matches, the tag list is left unset.
                if (cachedApplication.HasValue)
                {
                    ctx.Tags = [cachedApplication.Value.Id.ToString()];
                }

                return cachedApplication;
            },
            TimeSpan.FromMinutes(expiration),
            token: cToken);

        await InitializeInternalAsync(application, expiration, cToken);
    }

    /// <summary>
    /// Same flow as the Guid overload, but the int id is already the internal id, so the tag can be
    /// passed directly to GetOrSetAsync instead of being set in the factory. Each stage runs inside
    /// its own trace scope, which is closed on dispose.
    /// </summary>
    public async Task InitializeAsync(int applicationId, CancellationToken cToken)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("ApplicationDataContainer.InitializeAsync");

        var expiration = _memoryCacheSettings.InternalDbExpirationInMinutes;

        ApplicationDTO? application;
        using (_traceLogger.DeriveTraceEventsLogScope("Resolving application from cache"))
        {
            // For example, id 42 uses key "ApplicationByInternalId:42" with tag "42".
            application = await _cache.GetOrSetAsync(
                GetApplicationByInternalIdCacheKey(applicationId),
                async (_, token) => await GetApplicationAsync(applicationId, token),
                TimeSpan.FromMinutes(expiration),
                tags: [applicationId.ToString()],
                token: cToken);
        }

        await InitializeInternalAsync(application, expiration, cToken);
    }

    /// <summary>
    /// Shared second step of both InitializeAsync overloads. It receives the already resolved
    /// application and the expiration in minutes that the caller read.
    /// </summary>
    private async Task InitializeInternalAsync(
        ApplicationDTO? application,
        int expiration,
        CancellationToken cToken)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("ApplicationDataContainer.InitializeInternalAsync");

        // An unknown application skips the cache and the database completely. The container gets
        // empty lists, a null Application, a null DataSource and default relationship type and
        // directory.
        if (application is null)
        {
            ApplyCachedData(CreateEmptyCachedData());
            return;
        }

        CachedApplicationData data;
        using (_traceLogger.DeriveTraceEventsLogScope("Resolving cached application data"))
        {
            // The snapshot key and tag both come from the internal Id. For example, Id 42 gives
            // key "ApplicationDataContainer:42" and tag "42", so the tag matches the application
            // lookup entries.
            data = await _cache.GetOrSetAsync(
                GetCacheKey(application.Value.Id),
                async (_, token) => await BuildCachedDataAsync(application.Value, token),
                TimeSpan.FromMinutes(expiration),
                tags: [application.Value.Id.ToString()],
                token: cToken);
        }

        ApplyCachedData(data);
    }

    /// <summary>
    /// Builds the snapshot by awaiting each loader one after another. Several loaders query the
    /// same _db context, and EF Core does not allow concurrent operations on one context, so these
    /// awaits must not be run in parallel. If any loader throws, no snapshot is returned, for
    /// example when the directory row is missing.
    /// </summary>
    private async Task<CachedApplicationData> BuildCachedDataAsync(
        ApplicationDTO application,
        CancellationToken cToken)
    {
        var applicationId = application.Id;
        // The data source is copied before it is stored. The cached object is therefore a detached
        // copy and not the instance returned by GetApplicationDataSourceAsync.
        var data = new CachedApplicationData
        {
            Application = application,
            Formulas = await GetFormulasAsync(applicationId, cToken),
            Variables = await GetVariablesAsync(applicationId, cToken),
            ModelRelationships = await GetModelRelationshipsAsync(applicationId, cToken),
            DataSetFields = await GetDataSetFieldsAsync(applicationId, cToken),
            DashboardItemFields = await GetDashboardItemFieldsAsync(applicationId, cToken),
            DataSets = await GetDataSetsAsync(applicationId, cToken),
            SectionAccessTables = await GetSectionAccessTablesAsync(applicationId, cToken),
            Restrictions = await GetRestrictionsAsync(applicationId, cToken),
            DataSource = CloneDataSource(await GetApplicationDataSourceAsync(applicationId, cToken)),
            ShadowModelRelationships = await GetShadowModelRelationshipsAsync(applicationId, cToken),
            UsedRelationshipType = await GetUsedRelationshipType(applicationId, cToken),
            Directory = await GetDirectoryAsync(application.DirectoryId, cToken)
        };

        return data;
    }

    /// <summary>
    /// Copies a snapshot onto the public properties. The lists are assigned by reference with no
    /// copy made here, so a caller that changes them would change data other containers may read.
    /// Only DataSource is copied.
    /// </summary>
    private void ApplyCachedData(CachedApplicationData data)
    {
        Application = data.Application;
        Formulas = data.Formulas;
        Variables = data.Variables;
        ModelRelationships = data.ModelRelationships;
        ShadowModelRelationships = data.ShadowModelRelationships;
        DataSetFields = data.DataSetFields;
        DashboardItemFields = data.DashboardItemFields;
        DataSets = data.DataSets;
        // Параметры DataSource могут меняться другими сервисами,
        // поэтому наружу отдаем только копию закэшированного объекта.
        DataSource = CloneDataSource(data.DataSource);
        SectionAccessTables = data.SectionAccessTables;
        Restrictions = data.Restrictions;
        UsedRelationshipType = data.UsedRelationshipType;
        Directory = data.Directory;
    }

    /// <summary>
    /// Snapshot used when the application is not found. DataSource is forced to null, and
    /// ApplyCachedData passes that through CloneDataSource, which returns null, so the DataSource
    /// property ends up null despite its non-nullable type.
    /// </summary>
    private static CachedApplicationData CreateEmptyCachedData()
        => new()
        {
            Application = null,
            Formulas = new List<FormulaDTO>(),
            Variables = new List<VariableDTO>(),
            ModelRelationships = new List<ModelRelationshipDTO>(),
            ShadowModelRelationships = new List<ShadowModelRelationshipDTO>(),
            DataSetFields = new List<DataSetFieldDTO>(),
            DashboardItemFields = new List<IFieldRepositoryModel>(),
            DataSets = new List<ApplicationDataSetDTO>(),
            DataSource = null!,
            SectionAccessTables = new List<SectionAccessTableDTO>(),
            Restrictions = new List<RestrictionDTO>(),
            UsedRelationshipType = default,
            Directory = default
        };

    /// <summary>
    /// For example, 42 becomes "ApplicationDataContainer:42".
    /// </summary>
    private static string GetCacheKey(int applicationId) => $"{CACHE_KEY_PREFIX}:{applicationId}";

    private static string GetApplicationByExternalIdCacheKey(Guid externalApplicationId) =>
        $"{APPLICATION_BY_EXTERNAL_ID_CACHE_KEY_PREFIX}:{externalApplicationId}";

    private static string GetApplicationByInternalIdCacheKey(int internalId) =>
        $"{APPLICATION_BY_INTERNAL_ID_CACHE_KEY_PREFIX}:{internalId}";

    /// <summary>
    /// Returns null for null input. Otherwise it makes a new DataSource with the scalar members
    /// copied and each parameter rebuilt as a new DataSourceParameter. A null Parameters list stays
    /// null, and an empty list gives a new empty list.
    /// </summary>
    private static DataSource? CloneDataSource(DataSource? dataSource)
    {
        if (dataSource is null)
        {
            return null;
        }

        return new DataSource
        {
            Id = dataSource.Id,
            Name = dataSource.Name,
            Description = dataSource.Description,
            DataSourceType = dataSource.DataSourceType,
            Category = dataSource.Category,
            CreateDate = dataSource.CreateDate,
            UpdateDate = dataSource.UpdateDate,
            ModifiedBy = dataSource.ModifiedBy,
            OwnerId = dataSource.OwnerId,
            AccessDataType = dataSource.AccessDataType,
            DatasetCreationRestrictionType = dataSource.DatasetCreationRestrictionType,
            Parameters = dataSource.Parameters?
                .Select(parameter => new DataSourceParameter
                {
                    Id = parameter.Id,
                    DataSourceId = parameter.DataSourceId,
                    Name = parameter.Name,
                    Value = parameter.Value
                })
                .ToList()
        };
    }

    /// <summary>
    /// Asks the expression service for the application's public formulas and maps each result to a
    /// FormulaDTO, using ExpressionId as Id.
    /// </summary>
    private async Task<List<FormulaDTO>> GetFormulasAsync(int applicationId, CancellationToken cToken)
    {
        var result = new List<FormulaDTO>();
        var res = await _getExpressionService.GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = applicationId
            }
        }, cToken);
        // Success maps the results, and Exception rethrows the stored exception. Any other status
        // falls through and returns the empty list created above.
        switch (res.Status)
        {
            case StatusOperation.Success:
                result = res
                    .Result
                    .Select(x => new FormulaDTO
                    {
                        Id = x.ExpressionId,
                        Title = x.Title,
                        FormulaText = x.FormulaText,
                        IsSqlMode = x.IsSqlMode,
                    }).ToList();
                break;
            case StatusOperation.Exception:
                throw res.Exception;
        }

        return result;
    }

    /// <summary>
    /// Same pattern as GetFormulasAsync, but it uses the variables query and maps no IsSqlMode.
    /// </summary>
    private async Task<List<VariableDTO>> GetVariablesAsync(int applicationId, CancellationToken cToken)
    {
        var result = new List<VariableDTO>();
        var res = await _getExpressionService.GetVariablesAsync(new ExpressionApplicationReferenceRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = applicationId
            }
        }, cToken);
        switch (res.Status)
        {
            case StatusOperation.Success:
                result = res
                    .Result
                    .Select(x => new VariableDTO
                    {
                        Id = x.ExpressionId,
                        Title = x.Title,
                        FormulaText = x.FormulaText,
                    }).ToList();
                break;
            case StatusOperation.Exception:
                throw res.Exception;
        }

        return result;
    }

    /// <summary>
    /// Projects only ExternalId, Id and DirectoryId, without tracking, for the row with the given
    /// internal id.
    /// </summary>
    private async Task<ApplicationDTO?> GetApplicationAsync(int id, CancellationToken cToken)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("ApplicationDataContainer.GetApplicationAsync");

        var result = await _db.Applications
            .AsNoTracking()
            .Select(x => new ApplicationDTO()
            {
                ExternalId = x.ExternalId,
                Id = x.Id,
                DirectoryId = x.DirectoryId
            })
            .FirstOrDefaultAsync(x => x.Id == id, cToken);
        // With no matching row, FirstOrDefaultAsync yields the default ApplicationDTO value, which
        // is turned into null here. A found row is returned as is.
        return result == default ? null : result;
    }

    /// <summary>
    /// Same projection as the int overload but matched on ExternalId. It is used only by the Guid
    /// InitializeAsync.
    /// </summary>
    private async Task<ApplicationDTO?> GetApplicationAsync(Guid externalId, CancellationToken cToken)
    {
        var result = await _db.Applications
            .AsNoTracking()
            .Select(x => new ApplicationDTO()
            {
                ExternalId = x.ExternalId,
                Id = x.Id,
                DirectoryId = x.DirectoryId
            })
            .FirstOrDefaultAsync(x => x.ExternalId == externalId, cToken);
        return result == default ? null : result;
    }

    /// <summary>
    /// Loads the directory of the application, projecting Id, DirectoryType, OwnerId and Locked.
    /// </summary>
    private async Task<DirectoryCachedDTO> GetDirectoryAsync(int directoryId, CancellationToken cToken)
    {
        var result = await _db.Directories
            .AsNoTracking()
            .Select(x => new DirectoryCachedDTO()
            {
                Id = x.Id,
                DirectoryType = x.DirectoryType,
                OwnerId = x.OwnerId,
                Locked = x.Locked
            })
            .FirstOrDefaultAsync(x => x.Id == directoryId, cToken);
        // Unlike the application lookups, a missing directory is an error. The
        // InvalidOperationException ends BuildCachedDataAsync.
        return result == default ? throw new InvalidOperationException($"Not found directory by id {directoryId}") : result;
    }

    /// <summary>
    /// Model relationships of the application. The data set id of each side is taken from the
    /// EtlTableId of the field on that side.
    /// </summary>
    private async Task<List<ModelRelationshipDTO>> GetModelRelationshipsAsync(int applicationId, CancellationToken cToken)
    {
        return await
            _db.ModelRelationshipsRaw.Where(x => x.ApplicationId == applicationId)
            .Select(x => new ModelRelationshipDTO
            {
                Id = x.Id,
                LeftFieldId = x.LeftFieldId,
                RightFieldId = x.RightFieldId,
                LeftFieldDataSetId = x.LeftField!.EtlTableId,
                RightFieldDataSetId = x.RightField!.EtlTableId,
                ModelRelationshipType = x.ModelRelationshipType,
            }).ToListAsync(cToken);
    }

    /// <summary>
    /// Shadow relationships additionally carry the database, table and column names of their shadow
    /// table, read through the ShadowTable navigation.
    /// </summary>
    private async Task<List<ShadowModelRelationshipDTO>> GetShadowModelRelationshipsAsync(int applicationId, CancellationToken cToken)
    {
        return await _db.ModelRelationshipsShadow.Where(x=> x.ApplicationId == applicationId)
            .Include(i=>i.ShadowTable)
            .Select(x=> new ShadowModelRelationshipDTO
            {
                Id = x.Id,
                LeftFieldId = x.LeftFieldId,
                RightFieldId = x.RightFieldId,
                LeftFieldDataSetId = x.LeftField.EtlTableId,
                RightFieldDataSetId = x.RightField.EtlTableId,
                ShadowTableId = x.ShadowTableId,
                DatabaseName = x.ShadowTable.DatabaseName,
                TableName = x.ShadowTable.TableName,
                ColumnName = x.ShadowTable.ColumnName,
            }).ToListAsync(cToken);
    }

    /// <summary>
    /// Selects fields whose EtlTableId is among the data set ids linked to the application. The
    /// inner query is built on _db.ApplicationDataSets, so it becomes part of the same database
    /// query instead of being loaded first.
    /// </summary>
    private async Task<List<DataSetFieldDTO>> GetDataSetFieldsAsync(int applicationId, CancellationToken cToken)
    {
        return await _db.DataSetFields
            .Where(x => _db.ApplicationDataSets.Where(x => x.ApplicationId == applicationId).Select(x => x.DataSetId).Distinct().Contains(x.EtlTableId))
            .Select(x => new DataSetFieldDTO
            {
                Id = x.Id,
                DataSetId = x.EtlTableId,
                ColumnName = x.ColumnName,
                ColumnAlias = x.ColumnAlias,
                DataType = x.DataType,
                DataSetName = x.DataSet.Name,
                EtlTableType = x.DataSet.Type,
                DataSourceId = x.DataSet.DataSourceId
            }).ToListAsync(cToken);
    }

    /// <summary>
    /// Gets dashboard item ids in one query, then asks the repository for their fields through a
    /// ContainsIn filter.
    /// </summary>
    private async Task<List<IFieldRepositoryModel>> GetDashboardItemFieldsAsync(int applicationId, CancellationToken cToken)
    {
        var dashboardItemIds = await _db.DashboardItems
            .Where(x => x.Dashboard.ApplicationId == applicationId)
            .Select(x => x.Id)
            .ToArrayAsync(cToken);

        // With no dashboard items, it returns an empty list and skips the repository call with an
        // empty ContainsIn filter.
        return dashboardItemIds.Length == 0
            ? new List<IFieldRepositoryModel>()
            : await _dashboardItemFieldRepository.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>
                {
                    ContainsIn = dashboardItemIds,
                }
            }, cToken);
    }


    /// <summary>
    /// Each link between the application and a data set, with the data set's IsDirect flag.
    /// </summary>
    private async Task<List<ApplicationDataSetDTO>> GetDataSetsAsync(int applicationId, CancellationToken cToken)
    {
        return await _db.ApplicationDataSets
            .Include(i => i.Application)
            .Include(i => i.DataSet)
            .Where(x => x.ApplicationId == applicationId)
            .Select(x => new ApplicationDataSetDTO
            {
                DataSetId = x.DataSetId,
                IsDirect = x.DataSet.IsDirect
            }).ToListAsync(cToken);
    }

    /// <summary>
    /// Resolves the application's data source through DataSourceHelper using _db and _dwhService.
    /// </summary>
    private async Task<DataSource> GetApplicationDataSourceAsync(int applicationId, CancellationToken cToken)
    {
        var result = await DataSourceHelper.GetDataSourceAsync(_db, applicationId, _dwhService, cToken);

        // Called on the resolved data source before it is returned, and so before CloneDataSource
        // in BuildCachedDataAsync reads its Parameters.
        await result.EnsureParametersLinkedAsync(_db, cToken);
        return result;
    }

    /// <summary>
    /// Hands the decision entirely to the injected relationship type service.
    /// </summary>
    private Task<RelationshipTypeUsedInModel> GetUsedRelationshipType(int applicationId, CancellationToken cToken)
    {
        return _modelTypeService.DetermineRelationshipTypeUsedInModelAsync(applicationId, cToken);
    }

    /// <summary>
    /// Same status handling as GetFormulasAsync: Success maps, Exception rethrows, and any other
    /// status yields an empty list.
    /// </summary>
    private async Task<List<SectionAccessTableDTO>> GetSectionAccessTablesAsync(int applicationId, CancellationToken cToken)
    {
        var result = new List<SectionAccessTableDTO>();
        var res = await _sectionAccessTableRepository.GetAllWhereAsync(new SectionAccessTableRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = applicationId
            }
        }, cToken);
        switch (res.Status)
        {
            case StatusOperation.Success:
                result = MapToDto(res.Result);
                break;
            case StatusOperation.Exception:
                throw res.Exception;
        }


        return result;
    }

    /// <summary>
    /// Maps repository models to DTOs. A null Relationship stays null. Fields are copied into a new
    /// list for each table.
    /// </summary>
    private static List<SectionAccessTableDTO> MapToDto(IEnumerable<Repositories.RepositoryModel.SectionAccess.SectionAccessTableRepositoryModel> models)
        => models.Select(m => new SectionAccessTableDTO
        {
            Id = m.Id,
            Relationship = m.Relationship == null ? null : new SectionAccessTableRelationshipDTO
            {
                Id = m.Relationship.Id,
                SectionAccessTableId = m.Relationship.SectionAccessTableId,
                RelatedFieldId = m.Relationship.RelatedFieldId,
                ReductionFieldId = m.Relationship.ReductionFieldId,
                DataSetId = m.Relationship.DataSetId
            },
            Fields = m.Fields.Select(f => new SectionAccessTableFieldDTO
            {
                Id = f.Id,
                ColumnName = f.ColumnName,
                ColumnAlias = f.ColumnAlias,
                DataType = f.DataType,
                EtlTableId = f.EtlTableId
            }).ToList()
        }).ToList();


    /// <summary>
    /// Only restrictions that belong to the application and have IsEnabled equal to true are
    /// loaded.
    /// </summary>
    private async Task<List<RestrictionDTO>> GetRestrictionsAsync(int applicationId, CancellationToken cToken)
    {
        var filter = new RestrictionsRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>()
            {
                Equal = applicationId
            },
            IsEnabled = new PropertyFilter<bool>()
            {
                Equal = true
            }
        };
        // This repository returns models directly rather than a status result, so no status switch
        // is needed here.
        var models = await _restrictionRepository.GetAllWhereAsync(filter, cToken);

        return MapToDto(models);
    }

    /// <summary>
    /// A null UserFilter stays null, and each present filter becomes a new SecurityFilterDTO.
    /// Values, RlsFilter and OmitFilter are assigned as they are.
    /// </summary>
    private List<RestrictionDTO> MapToDto(IEnumerable<Repositories.RepositoryModel.RestrictionRepositoryModel> models)
        => models.Select(m => new RestrictionDTO
        {
            Id = m.Id,
            ApplicationId = m.ApplicationId,
            Name = m.Name,
            Description = m.Description,
            IsEnabled = m.IsEnabled,
            UserFilter = m.UserFilter?.Select(filter => new SecurityFilterDTO
            {
                Attribute = filter.Attribute,
                FilterType = filter.FilterType,
                Values = filter.Values,
                Join = filter.Join
            }).ToList(),
            RlsFilter = m.RlsFilter,
            OmitFilter = m.OmitFilter,
            DateCreated = m.DateCreated,
            DateModified = m.DateModified,
            CreatedBy = m.CreatedBy,
            ModifiedBy = m.ModifiedBy
        }).ToList();
}
