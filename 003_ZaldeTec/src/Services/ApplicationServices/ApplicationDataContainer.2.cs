/*
 * Loads everything a query or dashboard layer needs to know about one application and exposes it
 * as read-only properties: its formulas, variables, raw and shadow model relationships, data-set
 * fields, dashboard item fields, data sets, its data source, and the relationship type its model
 * uses. InitializeAsync must run before any property is read; until then the collections are null
 * and the ids are zero. Each piece is read through a named FusionCache keyed by the application
 * id. On a cache miss, one of the private loaders runs, either querying the EF Core context
 * directly or calling the expression, dashboard-field, data-source or model-type services.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DashboardItemFields;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.Formulas;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.Variables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Options;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.ETL;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZiggyCreatures.Caching.Fusion;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.ModelRelationships;

namespace ZaldeTec.Services.ApplicationServices
{
    /// <summary>
    /// Holds the data of one application at a time. A second InitializeAsync call overwrites the
    /// properties one after another, so code reading them during that call can see values from two
    /// applications mixed together.
    /// </summary>
    public sealed class ApplicationDataContainer : IApplicationDataContainer
    {
        private readonly ZaldeTecDatabaseContext _db;

        private readonly IGetExpressionService _getExpressionService;

        private readonly IDashboardItemFieldRepository _dashboardItemFieldRepository;

        private readonly IDwhService _dwhService;

        private readonly IDeterminableRelationshipTypeInModel _modelTypeService;

        private readonly IFusionCache _cache;

        private readonly MemoryCacheSettings _memoryCacheSettings;

        public int ApplicationId { get; private set; }

        public IEnumerable<FormulaDTO> Formulas { get; private set; }

        public IEnumerable<VariableDTO> Variables { get; private set; }

        public IEnumerable<ModelRelationshipDTO> ModelRelationships { get; private set; }

        public IEnumerable<ShadowModelRelationshipDTO> ShadowModelRelationships { get; private set; }

        public IEnumerable<DataSetFieldDTO> DataSetFields { get; private set; }

        public IEnumerable<DashboardItemFieldDTO> DashboardItemFields { get; private set; }

        public IEnumerable<ApplicationDataSetDTO> DataSets { get; private set; }

        public int DataSourceId { get; private set; }

        public DataSourceType DataSourceType { get; private set; }

        public RelationshipTypeUsedInModel UsedRelationshipType { get; private set; }

        public ApplicationDataContainer(
            ZaldeTecDatabaseContext db,
            IFusionCacheProvider cacheProvider,
            IGetExpressionService getExpressionService,
            IOptions<MemoryCacheSettings> memoryCacheOptions,
            IDashboardItemFieldRepository dashboardItemFieldRepository,
            IDwhService dwhService,
            IDeterminableRelationshipTypeInModel modelTypeService)
        {
            _db = db;
            _getExpressionService = getExpressionService;
            _dashboardItemFieldRepository = dashboardItemFieldRepository;
            _dwhService = dwhService;
            _modelTypeService = modelTypeService;

            // All entries go into the cache registered under this name. Other code may use the
            // same cache, so every key below carries a prefix naming its kind and ends with the
            // application id, keeping entries for different kinds and applications apart.
            _cache = cacheProvider.GetCache("DbContext");

            // The options are read once, here, so a later change to the settings does not affect
            // an instance that already exists.
            _memoryCacheSettings = memoryCacheOptions.Value;
        }

        public async Task InitializeAsync(int applicationId, CancellationToken cToken)
        {
            ApplicationId = applicationId;

            // One duration is applied to every entry. For example, a value of 10 keeps each entry
            // for ten minutes, so database changes to an application's formulas or fields stay
            // invisible until the entry expires or is removed from the cache.
            var expiration = _memoryCacheSettings.InternalDbExpirationInMinutes;

            // The loads run one after another, not in parallel, because they share the single _db
            // context and EF Core contexts do not allow concurrent operations. If any load throws,
            // the exception leaves InitializeAsync, and the properties assigned before it keep
            // their new values. The factory ignores the cache's own token and uses cToken from the
            // enclosing call.
            Formulas = await _cache.GetOrSetAsync(
                $"ApplicationFormulas:{applicationId}",
                async (_, _) => { return await GetFormulasAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);

            Variables = await _cache.GetOrSetAsync(
                $"ApplicationVariables:{applicationId}",
                async (_, _) => { return await GetVariablesAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);

            ModelRelationships = await _cache.GetOrSetAsync(
                $"ApplicationRelationships:{applicationId}",
                async (_, _) => { return await GetModelRelationshipsAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);

            DataSetFields = await _cache.GetOrSetAsync(
                $"ApplicationDataSetFields:{applicationId}",
                async (_, _) => { return await GetDataSetFieldsAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);
            
            DashboardItemFields = await _cache.GetOrSetAsync(
                $"ApplicationDashboardItemFields:{applicationId}",
                async (_, _) => { return await GetDashboardItemFieldsAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);

            DataSets = await _cache.GetOrSetAsync(
                $"ApplicationDataSets:{applicationId}",
                async (_, _) => { return await GetDataSetsAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);

            // The whole data source object is cached, but only its id and type are kept on the
            // container; the object itself is not exposed.
            var dataSource = await _cache.GetOrSetAsync(
                $"ApplicationDataSource:{applicationId}",
                async (_, _) => { return await GetApplicationDataSource(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);
            DataSourceId = dataSource.Id;
            DataSourceType = dataSource.DataSourceType;

            // This is loaded after the data source, but none of the shown loaders depends on
            // another property's value, so the order among them carries no data dependency.
            ShadowModelRelationships = await _cache.GetOrSetAsync(
                $"ApplicationShadowRelationships:{applicationId}",
                async (_, _) => { return await GetShadowModelRelationshipsAsync(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);

            UsedRelationshipType = await _cache.GetOrSetAsync(
                $"UsedRelationshipType:{applicationId}",
                async (_, _) => { return await GetUsedRelationshipType(applicationId, cToken); },
                opt => opt.SetDuration(TimeSpan.FromMinutes(expiration)),
                cToken);
        }

        /// <summary>
        /// Asks the expression service for the public formulas referenced by this application,
        /// using an equality filter on the application id, and maps each one to a FormulaDTO whose
        /// Id is the expression id.
        /// </summary>
        private async Task<List<FormulaDTO>> GetFormulasAsync(int applicationId, CancellationToken cToken)
        {
            var result = new List<FormulaDTO>();

            var getFormulaResult = await _getExpressionService.GetPublicFormulasAsync(
                new ExpressionApplicationReferenceRepositoryFilter()
                {
                    ApplicationId = new PropertyFilter<int>()
                    {
                        Equal = applicationId
                    }
                },
                cToken);

            // A failed service result is turned into the exception it carries, so callers never
            // receive an empty list that actually stands for an error.
            if (getFormulaResult.Succeeded)
            {
                // The spread builds a new list from the projection and replaces the empty list
                // created above. The empty list is returned only if the service succeeds with no
                // rows.
                result = [.. getFormulaResult.Result.Select(x => new FormulaDTO()
                {
                    Id = x.ExpressionId,
                    Title = x.Title,
                    FormulaText = x.FormulaText,
                    IsSqlMode = x.IsSqlMode
                })];
            }
            else
            {
                throw getFormulaResult.Exception!;
            }

            return result;
        }

        /// <summary>
        /// Same pattern as GetFormulasAsync, but it calls the variables endpoint and the DTO
        /// carries no SQL-mode flag.
        /// </summary>
        private async Task<List<VariableDTO>> GetVariablesAsync(int applicationId, CancellationToken cToken)
        {
            var result = new List<VariableDTO>();

            var getVariableResult = await _getExpressionService.GetVariablesAsync(
                new ExpressionApplicationReferenceRepositoryFilter()
                {
                    ApplicationId = new PropertyFilter<int>()
                    {
                        Equal = applicationId
                    }
                },
                cToken);

            if (getVariableResult.Succeeded)
            {
                result = [.. getVariableResult.Result.Select(x => new VariableDTO()
                {
                    Id = x.ExpressionId,
                    Title = x.Title,
                    FormulaText = x.FormulaText
                })];
            }
            else
            {
                throw getVariableResult.Exception!;
            }

            return result;
        }

        /// <summary>
        /// The projection reads each side's EtlTableId through the LeftField and RightField
        /// navigations, which EF translates into joins. The query result is a list of plain DTOs,
        /// not tracked entities.
        /// </summary>
        private Task<List<ModelRelationshipDTO>> GetModelRelationshipsAsync(int applicationId, CancellationToken cancellationToken)
        {
            return _db.ModelRelationshipsRaw
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => new ModelRelationshipDTO()
                {
                    Id = x.Id,
                    LeftFieldId = x.LeftFieldId,
                    RightFieldId = x.RightFieldId,
                    LeftFieldDataSetId = x.LeftField.EtlTableId,
                    RightFieldDataSetId = x.RightField.EtlTableId,
                    ModelRelationshipType = x.ModelRelationshipType
                })
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Like GetModelRelationshipsAsync, but it reads shadow relationships and also copies the
        /// database, table and column names of the linked shadow table into each DTO.
        /// </summary>
        private Task<List<ShadowModelRelationshipDTO>> GetShadowModelRelationshipsAsync(int applicationId, CancellationToken cancellationToken)
        {
            return _db.ModelRelationshipsShadow
                .Where(x => x.ApplicationId == applicationId)
                .Include(i => i.ShadowTable)
                .Select(x => new ShadowModelRelationshipDTO()
                {
                    Id = x.Id,
                    LeftFieldId = x.LeftFieldId,
                    RightFieldId = x.RightFieldId,
                    LeftFieldDataSetId = x.LeftField.EtlTableId,
                    RightFieldDataSetId = x.RightField.EtlTableId,
                    ShadowTableId = x.ShadowTableId,
                    DatabaseName = x.ShadowTable.DatabaseName,
                    TableName = x.ShadowTable.TableName,
                    ColumnName = x.ShadowTable.ColumnName
                })
                .ToListAsync(cancellationToken);
        }

        private Task<List<DataSetFieldDTO>> GetDataSetFieldsAsync(int applicationId, CancellationToken cToken)
        {
            // This query is never run on its own. It stays an IQueryable and is placed inside the
            // Contains below, so EF sends one statement with a subquery instead of two round
            // trips.
            var dataSetIds = _db.ApplicationDataSets
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => x.DataSetId)
                .Distinct();

            // A field belongs to the application when its EtlTableId is one of the application's
            // data set ids. The query task is returned without being awaited, and the cache
            // factory awaits it.
            var result = _db.DataSetFields
                .Where(x => dataSetIds.Contains(x.EtlTableId))
                .Select(x => new DataSetFieldDTO()
                {
                    Id = x.Id,
                    DataSetId = x.EtlTableId,
                    ColumnName = x.ColumnName,
                    ColumnAlias = x.ColumnAlias,
                    DataType = x.DataType,
                    DataSetName = x.DataSet.Name,
                    EtlTableType = x.DataSet.Type,
                    DataSourceId = x.DataSet.DataSourceId
                })
                .ToListAsync(cToken);

            return result;
        }

        private async Task<List<DashboardItemFieldDTO>> GetDashboardItemFieldsAsync(int applicationId, CancellationToken cToken)
        {
            var result = new List<DashboardItemFieldDTO>();

            // Despite its name, this array holds dashboard item ids, not dashboard ids. The items
            // are matched through their dashboard's ApplicationId, and the array is run here
            // because the repository filter needs concrete values.
            var dashboardIds = await _db.DashboardItems
                .Where(x => x.Dashboard.ApplicationId == applicationId)
                .Select(x => x.Id)
                .ToArrayAsync(cToken);

            // ContainsIn asks the repository for every field whose DashboardItemId appears in the
            // array collected above.
            var getDashboardItemFieldsResult = await _dashboardItemFieldRepository.GetAllWhereAsync(
                new DashboardItemFieldRepositoryFilter()
                {
                    DashboardItemId = new PropertyFilter<int>()
                    {
                        ContainsIn = dashboardIds
                    }
                },
                cToken);

            // As with the expression service, a failed repository result is rethrown rather than
            // returned as an empty list.
            if (getDashboardItemFieldsResult.Succeeded)
            {
                result = [.. getDashboardItemFieldsResult.Result.Select(x => new DashboardItemFieldDTO()
                {
                    Id = x.Id,
                    Title = x.Title,
                    IsSystem = x.IsSystem,
                    DashboardItemId = x.DashboardItemId,
                    FlatDataKey = x.FlatDataKey,
                    DataSetFieldIds = x.DataSetFieldIds
                })];
            }
            else
            {
                throw getDashboardItemFieldsResult.Exception!;
            }

            return result;
        }

        private Task<List<ApplicationDataSetDTO>> GetDataSetsAsync(int applicationId, CancellationToken cToken)
        {
            // Returns one DTO for each application-to-data-set link row. IsDirect is read from the
            // linked data set inside the projection.
            var result = _db.ApplicationDataSets
                .Include(i => i.DataSet)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => new ApplicationDataSetDTO()
                {
                    DataSetId = x.DataSetId,
                    IsDirect = x.DataSet.IsDirect
                })
                .ToListAsync(cToken);

            return result;
        }

        private Task<DataSource> GetApplicationDataSource(int applicationId, CancellationToken cToken)
        {
            // The data-source lookup is handed to the shared helper, which is given the context,
            // the application id and the DWH service.
            return DataSourceHelper.GetDataSourceAsync(_db, applicationId, _dwhService, cToken);
        }

        private Task<RelationshipTypeUsedInModel> GetUsedRelationshipType(int applicationId, CancellationToken cToken)
        {
            // The service decides which relationship type the application's model uses. The result
            // is cached like the other values.
            return _modelTypeService.DetermineRelationshipTypeUsedInModelAsync(applicationId, cToken);
        }
    }
}
