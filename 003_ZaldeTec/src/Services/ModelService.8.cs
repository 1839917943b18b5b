/*
 * Serves an application's data model: it reports whether stored relationships still hold, computes
 * a compatibility percentage for one relationship, builds the model view with tables, fields,
 * access flags and calendar data, lists data sets that can replace one in the model, moves an
 * application to the new query builder, replaces a data set, and links a new data set to an
 * application. Applications with UsedNewQueryBuilder set are read from the shadow relationship
 * tables, and the others from ModelRelationshipsRaw. Every method shares the one _db context.
 * Switching and replacing run inside Serializable transactions from the transaction manager, while
 * binding saves once at the end without its own transaction.
 */
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.DataSets;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;
using ZaldeTec.Services.DataSets;
using ZaldeTec.Services.DataSets.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.Validators.Base;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.ViewModels.Resources;
using ZaldeTec.ViewModels.System;
using IsolationLevel = System.Data.IsolationLevel;

namespace ZaldeTec.Services;

/// <summary>
/// Takes all of its collaborators through the constructor. Reads through _db use AsNoTracking where
/// the code only builds view data, and tracked entities where changes are saved.
/// </summary>
public sealed class ModelService
{
    /// <summary>
    /// The single EF context behind every query here; SwitchToNewQueryBuilderAsync,
    /// ReplaceDataSetAsync and BindDataSetToApplicationAsync stage and save their changes on it.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ILogger<ModelService> _logger;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IQueryDataService _queryDataService;
    private readonly IResourceService _resourceService;
    private readonly IStringLocalizer<ModelsApiController> _modelsLocalizer;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IApplicationRepository _appRepo;
    private readonly IRestrictionsService _restrictionsService;
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly IUsersService _usersService;
    /// <summary>
    /// Tells whether an application's relationships are Raw or shadow, which decides the
    /// relationship table that the compatibility index reads.
    /// </summary>
    private readonly IDeterminableRelationshipTypeInModel _definableRelationshipTypeInModel;
    private readonly IAuditService _auditService;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IDwhService _dwhService;
    /// <summary>
    /// Opens the Serializable transactions used when switching query builders and when replacing
    /// data sets.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    /// <summary>
    /// Consulted only to check the warehouse type before switching an application to the new query
    /// builder.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly IEtlTransformationsService _etlTransformationsService;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
    /// <summary>
    /// A new publisher is created for each replacement, so the subscribers added in
    /// ReplaceDataSetAsync do not outlive that call.
    /// </summary>
    private readonly IPublisherFactory _publisherFactory;
    private readonly IDataSetReplacerFactory _dataSetReplacersFactory;
    
    public ModelService(
        ZaldeTecDatabaseContext db,
        ILogger<ModelService> logger,
        IUsersService usersService,
        IDataHandlersService dataHandlersService,
        IQueryDataService queryDataService,
        IResourceService resourceService,
        IStringLocalizer<ModelsApiController> modelsLocalizer,
        IStringLocalizer<SharedResource> localizer,
        IApplicationRepository appRepo,
        IRestrictionsService restrictionsService,
        ISectionAccessTablesService sectionAccessTablesService,
        IDeterminableRelationshipTypeInModel definableRelationshipTypeInModel,
        IAuditService auditService,
        IAccessCheckerFacade accessCheckerFacade,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        IOptions<DatabaseSettings> databaseSettings,
        IDwhService dwhService,
        IEtlTransformationsService etlTransformationsService,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer,
        IPublisherFactory publisherFactory,
        IDataSetReplacerFactory dataSetReplacersFactory)
    {
        _db = db;
        _logger = logger;
        _dataHandlersService = dataHandlersService;
        _queryDataService = queryDataService;
        _resourceService = resourceService;
        _modelsLocalizer = modelsLocalizer;
        _localizer = localizer;
        _appRepo = appRepo;
        _restrictionsService = restrictionsService;
        _sectionAccessTablesService = sectionAccessTablesService;
        _usersService = usersService;
        _definableRelationshipTypeInModel = definableRelationshipTypeInModel;
        _auditService = auditService;
        _accessCheckerFacade = accessCheckerFacade;
        _transactionManager = transactionManager;
        // The options value is read once and kept for the service's lifetime.
        _databaseSettings = databaseSettings.Value;
        _dwhService = dwhService;
        _etlTransformationsService = etlTransformationsService;
        _dataSetLocalizer = dataSetLocalizer;
        _publisherFactory = publisherFactory;
        _dataSetReplacersFactory = dataSetReplacersFactory;
    }

    /// <summary>
    /// Looks the application up by its Guid. A missing application yields NotFound with a null
    /// exception, and any other failure becomes an Error result, except TokenMissingException,
    /// which is rethrown.
    /// </summary>
    public async Task<IOperationResult<ModelStateDTO>> GetModelInfoAsync(Guid applicationId, CancellationToken cToken = default)
    {
        var app = await _appRepo.GetAppOrDefaultAsync(applicationId, default);

        if (app is null)
            return OperationResult.NotFound<ModelStateDTO>(null);

        try
        {
            return OperationResult.Success(await GetModelStateAsync(app, cToken));
        }
        catch (TokenMissingException)
        {
            // Rethrown ahead of the general catch so that this exception is not turned into an
            // Error result.
            throw;
        }
        catch (Exception ex)
        {
            return OperationResult.Error<ModelStateDTO>(ex);
        }
    }

    /// <summary>
    /// Decides whether the stored model is still actual. For new query builder apps, it is actual
    /// exactly when no shadow preview rows exist for the app. For older apps, every raw
    /// relationship is validated against the data source, and the first failure or exception
    /// reports the model as stale.
    /// </summary>
    private async Task<ModelStateDTO> GetModelStateAsync(Application application, CancellationToken cToken = default)
    {
        if (application.UsedNewQueryBuilder)
        {
            // Example: an app with two rows in ModelRelationshipsShadowPreview makes AnyAsync
            // true, so isActual is false.
            return new ModelStateDTO(
                !await _db.ModelRelationshipsShadowPreview
                .AnyAsync(x => x.ApplicationId == application.Id, cToken));
        }

        var applicationId = application.Id;

        var modelRelationships = await _db.ModelRelationshipsRaw
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId)
            .ToListAsync(cToken);

        // With no relationships there is nothing to check, so the model counts as actual.
        if (modelRelationships.Count == 0)
        {
            return new ModelStateDTO(isActual: true);
        }

        // Only the first relationship's left field is used to reach a data set and its source, and
        // the handler built from that data set validates every relationship in the loop below.
        var leftDataSet = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
            .FirstOrDefaultAsync(x => x.Id == modelRelationships[0].LeftFieldId, cToken);

        // A deleted field, data set or source reports a stale model rather than throwing.
        if (leftDataSet?.DataSet?.DataSource == null)
        {
            return new ModelStateDTO(isActual: false);
        }

        var dataSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(leftDataSet.DataSet);

        foreach (var relationship in modelRelationships)
        {
            try
            {
                var isConnectionOk = await dataSourceHandler.ValidateModelConnection(relationship.LeftFieldId,
                    relationship.RightFieldId, relationship.ModelRelationshipType, cToken);

                // Every relationship must pass; one false result ends the loop with isActual
                // false.
                if (isConnectionOk) continue;

                return new ModelStateDTO(isActual: false);
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other validation error is logged and reported as a stale model, so a broken
                // connection never surfaces as an exception here.
                _logger.LogError(ex, "An error occured while validating model relationship");
                return new ModelStateDTO(isActual: false);
            }
        }

        return new ModelStateDTO(isActual: true);
    }
    
    /// <summary>
    /// Returns intersectCount / rowCount * 100 for one relationship. The application is looked up
    /// by ExternalId. The user needs Read on both the Application and the Model resource. Query
    /// failures become an Error result, except TokenMissingException, which is rethrown.
    /// </summary>
    public async Task<IOperationResult<CompatibilityIndexViewModel>> GetModelConnectionCompatibilityIndexAsync(int relationshipId, Guid applicationId, string userId, CancellationToken cToken)
    {
        var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == applicationId);

        if (app is null)
            return OperationResult.NotFound<CompatibilityIndexViewModel>(new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"].ToString(), applicationId));

        // Any non-success outcome from the relationship type check is passed on as an Error
        // carrying its exception.
        OperationResult<RelationshipTypeUsedInModel> determineRelationshipOperation = await _definableRelationshipTypeInModel.DetermineRelationshipTypeUsedInModelAsync(app.Id, cToken);

        if (determineRelationshipOperation.Status != StatusOperation.Success)
            return OperationResult.Error<CompatibilityIndexViewModel>(determineRelationshipOperation.Exception);

        var relationshipTypeUsedInModel = determineRelationshipOperation.Result;

        ModelRelationshipBase? modelRelationship;

        // The default mode. Only raw relationships carry their own type, so shadow relationships
        // are always scored in ManyToMany mode.
        var relationshipIndexCalculationModeType = ModelRelationshipType.ManyToMany;

        if (relationshipTypeUsedInModel == RelationshipTypeUsedInModel.Raw)
        {
            modelRelationship = await _db.ModelRelationshipsRaw.AsNoTracking()
                .Include(mr => mr.Application)
                    .ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(mr => mr.Id == relationshipId, cToken);

            // When the raw relationship is not found, the mode stays ManyToMany, and the null
            // check below returns NotFound.
            relationshipIndexCalculationModeType = (modelRelationship as ModelRelationshipRaw)?.ModelRelationshipType ?? relationshipIndexCalculationModeType;
        }
        else
        {
            modelRelationship = await _db.ModelRelationshipsShadow.AsNoTracking()
                .Include(mr => mr.Application)
                    .ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(mr => mr.Id == relationshipId, cToken);
        }

        if (modelRelationship == null)
            return OperationResult.NotFound<CompatibilityIndexViewModel>(new ModelRelationshipNotFoundException(_modelsLocalizer["ModelRelationshipIsNotFound"].ToString(), relationshipId));

        // The Model check runs only if the Application check passed, so access needs both Read
        // rights.
        var hasRightsToApplicationModel = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, modelRelationship.ApplicationId.ToString(), ZaldeTecOperations.Read, cToken);

        if (hasRightsToApplicationModel)
        {
            hasRightsToApplicationModel = await _resourceService.IsResourceAccessible(userId, ResourceType.Model, modelRelationship.ApplicationId.ToString(), ZaldeTecOperations.Read, cToken);
        }

        if (!hasRightsToApplicationModel)
            return OperationResult.AccessDenied<CompatibilityIndexViewModel>(new AccessDeniedException(_localizer["AccessDenied"].ToString()));

        try
        {
            // Loads the data set's Parameters and Fields as well, because GetBaseQueryAsync reads
            // the QueryString parameter and the column names from them. FirstAsync throws when the
            // field is missing, and the catch below turns that into an Error.
            var leftField = await _db.DataSetFields.Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Parameters).Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Fields).FirstAsync(f => f.Id == modelRelationship.LeftFieldId, cToken);

            // Sources are loaded with their parameters and attached to the data sets below, which
            // satisfies GetBaseQueryAsync's DataSource null check and gives the handlers the
            // source parameters.
            var leftSource = await _db.DataSources.Include(s => s.Parameters).AsNoTracking().FirstAsync(s => s.Id == leftField.DataSet.DataSourceId, cToken);

            var rightField = await _db.DataSetFields.Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Parameters).Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Fields).FirstAsync(f => f.Id == modelRelationship.RightFieldId, cToken);
                
            var rightSource = await _db.DataSources.Include(s => s.Parameters).AsNoTracking().FirstAsync(s => s.Id == rightField.DataSet.DataSourceId, cToken);

            leftField.DataSet.DataSource = leftSource;
            rightField.DataSet.DataSource = rightSource;

            // Each side is wrapped as a base query so that the warehouse handler can compare the
            // two data sets as subqueries.
            var leftDataSetQuery = await GetBaseQueryAsync(leftField.DataSet, cToken);
                
            var rightDataSetQuery = await GetBaseQueryAsync(rightField.DataSet, cToken);

            // The handler is chosen from the left data set and serves the queries for both sides.
            var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(leftField.DataSet);

            var queryBuilder = dataWarehouseHandler.ConstructIntersectQuery(leftField, rightField, leftDataSetQuery, rightDataSetQuery);

            // Row limit 1: the intersect query returns a single count cell.
            var resultData = await dataWarehouseHandler.GetDataSourceQueryResult(leftSource, leftField.DataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

            var data = resultData.QueryData;

            // The count sits in the first row and first column; a non-numeric value throws and is
            // returned as an Error.
            var intersectCount = long.Parse(data.QueryResult[0][0]);

            long rowCount = 0;

            // ManyToMany divides by the larger distinct count of the two sides. Example: left 80
            // distinct, right 100 distinct, intersect 60 gives rowCount 100 and an index of 60.
            if (relationshipIndexCalculationModeType == ModelRelationshipType.ManyToMany)
            {
                queryBuilder = dataWarehouseHandler.ConstructCountDistinctQuery(leftField, leftDataSetQuery);
                    
                resultData = await dataWarehouseHandler.GetDataSourceQueryResult(leftSource, leftField.DataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

                data = resultData.QueryData;

                var leftMax = long.Parse(data.QueryResult[0][0]);
                    
                queryBuilder = dataWarehouseHandler.ConstructCountDistinctQuery(rightField, rightDataSetQuery);
                    
                resultData = await dataWarehouseHandler.GetDataSourceQueryResult(rightSource, rightField.DataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

                data = resultData.QueryData;

                var rightMax = long.Parse(data.QueryResult[0][0]);

                rowCount = Math.Max(leftMax, rightMax);
            }
            else
            {
                // Other modes count distinct values on one side only; these hold the side that was
                // chosen.
                DataSetField? dataSetField = null;
                String? query = null;
                DataSource? source = null;
                DataSet? dataSet = null;
                
                // OneToMany counts the right side. Example: right has 50 distinct values and the
                // intersect is 40, so the index is 80. Every other non-ManyToMany type counts the
                // left side.
                if (relationshipIndexCalculationModeType == ModelRelationshipType.OneToMany)
                {
                    dataSetField = rightField;
                    query = rightDataSetQuery;
                    source = rightSource;
                    dataSet = rightField.DataSet;
                }
                else
                {
                    dataSetField = leftField;
                    query = leftDataSetQuery;
                    source = leftSource;
                    dataSet = leftField.DataSet;
                }
                
                queryBuilder = dataWarehouseHandler.ConstructCountDistinctQuery(dataSetField, query);

                resultData = await dataWarehouseHandler.GetDataSourceQueryResult(source, dataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

                data = resultData.QueryData;

                // Parsed as int and widened into the long rowCount.
                rowCount = int.Parse(data.QueryResult[0][0]);
            }
            
            // Prevents division by zero: with no rows the divisor becomes 1, so an intersect of 0
            // yields an index of 0.
            if (rowCount == 0)
            {
                rowCount = 1;
            }
                
            // Casting before the division keeps the fraction: 1 / 3 gives 33.33 instead of integer
            // 0.
            return OperationResult.Success(new CompatibilityIndexViewModel((double)intersectCount / rowCount * 100));
        }
        catch (TokenMissingException)
        {
            // Rethrown so that it is not wrapped into an Error result like the other failures.
            throw;
        }
        catch (Exception ex)
        {
            return OperationResult.Error<CompatibilityIndexViewModel>(ex);
        }
    }

    /// <summary>
    /// Builds the SQL text that represents a data set as a subquery, in one of three ways. Direct
    /// data sets whose source is not a warehouse use their own QueryString, either wrapped with the
    /// field column names or rewritten by their ETL transformations. Calendar sets return their
    /// QueryString as it is. All others get the default warehouse handler's base query.
    /// </summary>
    private async Task<string> GetBaseQueryAsync(DataSet dataSet, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        // The handler lookup and the direct branch need the source, so the data set must arrive
        // with DataSource already attached.
        ArgumentNullException.ThrowIfNull(dataSet.DataSource);

        var dataSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(dataSet);

        if (dataSet.IsDirect && dataSourceHandler.DataSourceCategory != DataSourceCategory.Datawarehouse)
        {
            var transformations = await _etlTransformationsService.GetTransformationsAsync(dataSet.Id, cToken);
            // First throws InvalidOperationException when a direct data set has no parameter named
            // QueryString.
            var queryStringParameter = dataSet.Parameters.First(f => f.Name == "QueryString");
            
            // Without transformations, the query selects exactly the stored field columns from the
            // source query.
            if (transformations.Count == 0)
            {
                var queryStringColumnNames = dataSet.Fields
                    .Select(s => s.ColumnName)
                    .ToArray();

                return dataSourceHandler.ConstructQueryWithColumnNames(queryStringParameter.Value, queryStringColumnNames);
            }

            // Transformations need the field list of the raw source query, so the query is run
            // with a one-row limit and only its field metadata is kept.
            var fields = (await _queryDataService.GetQueryResultAsync(
                    dataSet,
                    new QueryBuilder(dataSourceHandler, queryStringParameter.Value),
                    rowLimit: 1,
                    usedForVisualization: false,
                    forceFetchIsDirectStatistics: false,
                    cToken: cToken))
                .QueryData
                .FieldData
                .Select(s => new DataSetFieldViewModel()
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                }).ToList();
            
               // The transformed query builder is rendered to a string through ToString.
               return (await dataSourceHandler.ConstructQueryByTransformations(
                    new QueryBuilder(dataSourceHandler, queryStringParameter.Value),
                    dataSet.DataSource, fields, transformations, null, false, cToken)).ToString();
        }
        
        // Reached by non-direct data sets and by direct data sets whose source is a warehouse.
        if (dataSet.Type == EtlTableType.Calendar)
        {
            return dataSet.Parameters.First(f => f.Name == "QueryString").Value;
        }
        else
        {
            // Every remaining data set is read through the default warehouse handler's base query.
            return (await _dataHandlersService.GetDefaultDataWarehouseHandler()
                .ConstructDataWarehouseBaseQueryAsync(dataSet, cToken)).ToString();
        }
    }

    /// <summary>
    /// Builds the full model view for an application given by internal Id. It checks access, loads
    /// the linked data sets with their fields, parameters and source, works out the warehouse mode
    /// flags, and then assembles access modifiers, tables and the relationship type.
    /// </summary>
    public async Task<IOperationResult<ApplicationModel>> GetApplicationModelAsync(int applicationId, CancellationToken cToken = default)
    {
        var app = await _db.Applications
            .AsNoTracking()
            .Include(x=>x.Directory)
            .FirstOrDefaultAsync(x => x.Id == applicationId, cToken);
        
        // A missing application returns NotFound with a localized message.
        if (app == null)
            return OperationResult.NotFound<ApplicationModel>(new Exception(_localizer["ApplicationIsNotFound"].ToString()));

        var userId = await _usersService.GetCurrentUserIdAsync(cToken);

        var hasAccess = await IsModelAccessibleAsync(app, userId, cToken);

        // Denied users get AccessDenied with no exception attached.
        if (!hasAccess)
            return OperationResult.AccessDenied<ApplicationModel>();
        
        var relatedDataSets = await _db.ApplicationDataSets
            .AsNoTracking()
            .Include(ads => ads.DataSet)
                .ThenInclude(ds => ds.Fields)
            .Include(ads => ads.DataSet)
                .ThenInclude(ds => ds.Parameters)
            .Include(ads => ads.DataSet)
                .ThenInclude(ds => ds.DataSource)
            .Where(ads => ads.ApplicationId == applicationId)
            .ToArrayAsync(cToken);
        
        // All three flags stay null when the app has no section access table and no data sets.
        bool? isDwh = null;
        int? dataSourceId = null;
        bool? allDataSetsIsNotDirect = null;
        
        // A section access table forces warehouse mode and sets allDataSetsIsNotDirect to true
        // without inspecting the data sets.
        if ((await _sectionAccessTablesService.GetAsync(applicationId, cToken)).IsSuccess)
        {
            isDwh = true;
            allDataSetsIsNotDirect = true;
        }
        
        if (relatedDataSets.Length != 0)
        {
            // ??= keeps a true value set by the section access table. Otherwise the app counts as
            // warehouse mode if any data set uses the DWH. Example: two sets, one using the DWH,
            // makes isDwh true.
            isDwh ??= relatedDataSets.Any(p => _dwhService.UseDwh(p.DataSet));
            
            if (isDwh is false)
            {
                try
                {
                    // Outside warehouse mode, the source of the first linked data set stands for
                    // the whole application.
                    dataSourceId = relatedDataSets[0].DataSet.DataSourceId;
                }
                catch (Exception e)
                {
                    return OperationResult.Error<ApplicationModel>(e);
                }
            }
            else
            {
                // In warehouse mode this overwrites the earlier true with the real answer: any
                // direct data set makes it false.
                allDataSetsIsNotDirect = relatedDataSets
                    .All(x => !x.DataSet.IsDirect); 
            }
        }

        // The initializer awaits run in the order written. GetApplicationModelTablesAsync trims
        // each res.DataSet.Fields list in memory; these entities were loaded with AsNoTracking, so
        // nothing is saved.
        var model = new ApplicationModel
        {
            AccessModifiers = await GetAccessModifiersAsync(relatedDataSets, app, userId, cToken),
            Tables = await GetApplicationModelTablesAsync(relatedDataSets, app, cToken),
            IsDwh = isDwh,
            DataSourceId = dataSourceId,
            UsedNewQueryBuilder = app.UsedNewQueryBuilder,
            AllDataSetsIsNotDirect = allDataSetsIsNotDirect,
            RelationshipType = await _definableRelationshipTypeInModel.DetermineRelationshipTypeUsedInModelAsync(applicationId, cToken)
        };

        return OperationResult.Success(model);
    }

    /// <summary>
    /// An admin always has access. Anyone else needs Read on both the Application and the Model
    /// resource, and the directory must either be non-personal or be accessible as personal to
    /// userId.
    /// </summary>
    private async Task<bool> IsModelAccessibleAsync(Application application, string userId, CancellationToken cToken = default)
    {
        var user = _usersService.GetCurrentUserClaimsPrincipal();

        var isApplicationAccessible = await _resourceService.IsResourceAccessible(user, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read, false, cToken);
        
        var isModelAccessible = await _resourceService.IsResourceAccessible(user, ResourceType.Model, application.Id.ToString(), ZaldeTecOperations.Read, false, cToken);
        
        // True for every non-personal directory; for a personal one it depends on
        // IsAccessibleAsPersonal.
        var isPersonal = application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.IsAccessibleAsPersonal(userId);
        
        // && binds tighter than ||, so this reads as (app && model && personal) || admin.
        return isApplicationAccessible && isModelAccessible && isPersonal || _usersService.IsUserAdmin();
    }

    /// <summary>
    /// Builds the permission strings the client uses for the model. Self comes from the resource
    /// service. Children grant link CRUD and mapData RU only when the directory is accessible as
    /// personal, and RLS RU only if, in addition, at least one data set is readable. An empty
    /// string grants nothing.
    /// </summary>
    private async Task<ResourceModifierViewModel> GetAccessModifiersAsync(ApplicationDataSet[] relatedDataSets, Application application, string userId, CancellationToken cToken = default)
    {
        // Stops at the first readable data set, so its cost grows only until one passes.
        var hasAnyDataSet = await CheckIfAnyDataSetReadableAsync(relatedDataSets, cToken);
        var isDirectoryAccessibleAsPersonal = application.Directory.IsAccessibleAsPersonal(userId);

        var user = _usersService.GetCurrentUserClaimsPrincipal();

        var accessModifiers = new ResourceModifierViewModel()
        {
            Self = await _resourceService.GetAccessOperationsResourceById(user, ResourceType.Application, application.Id.ToString(), cToken),

            Children = new Dictionary<string, string>()
            {
                { "link", isDirectoryAccessibleAsPersonal ? "CRUD" : string.Empty },
                { "mapData", isDirectoryAccessibleAsPersonal ? "RU" : string.Empty },
                { "RLS", isDirectoryAccessibleAsPersonal && hasAnyDataSet ? "RU" : string.Empty }
            }
        };

        return accessModifiers;
    }
    
    /// <summary>
    /// Builds one view table per linked data set and appends the section access table when the user
    /// can update the app and that table exists. Omitted fields are removed from each data set, in
    /// memory, before the fields are projected.
    /// </summary>
    private async Task<List<ApplicationModelTable>> GetApplicationModelTablesAsync(
        IEnumerable<ApplicationDataSet> relatedDataSets,
        Application application,
        CancellationToken cToken = default)
    {
        var user = _usersService.GetCurrentUserClaimsPrincipal();
        
        var tables = new List<ApplicationModelTable>();

        // Evaluated once, outside the loop, and passed to every table as toSacCheck.
        var checkAccessOperation = await _sectionAccessTablesService.CheckAccessToTransformAsync(application.Id, null, cToken);

        // Fetched once. Its success chooses between the two field-omission paths below and gates
        // the section access table at the end.
        var getSectionAccessTableOperation = await _sectionAccessTablesService.GetAsync(application.Id, cToken);
        
        foreach (var res in relatedDataSets)
        {
            var flags = await GetTableFlagsAsync(res, application, user, checkAccessOperation.IsSuccess, cToken);
            var calendarData = GetTableCalendarData(res, flags.IsCalendar);
            
            if (getSectionAccessTableOperation.IsSuccess)
            {
                // The current user id is fetched again on each pass of the loop.
                var userId = await _usersService.GetCurrentUserIdAsync(cToken);

                var fieldsWithoutOmits = 
                    await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(userId, application.Id, 
                    res.DataSet.Fields.Select(x => new DataSetFieldDTO(){ ColumnAlias = x.ColumnAlias }).ToList(),
                    cToken);

                // A failure here throws, and the exception leaves GetApplicationModelAsync, which
                // has no catch.
                if (fieldsWithoutOmits.Status != StatusOperation.Success)
                    throw new Exception(_localizer["ErrorGettingOmits"].ToString());

                // Fields are kept by ColumnAlias, so any fields that share an alias are kept or
                // dropped together.
                res.DataSet.Fields = res.DataSet.Fields.Where(x=> fieldsWithoutOmits.Result.Select(y=>y.ColumnAlias).Contains(x.ColumnAlias)).ToList();
            }
            else
            {
                // Without a section access table, restriction rules give field Ids to drop, looked
                // up with the application's ExternalId.
                var omitIds = await _restrictionsService.GetOmitFieldsIdsAsync(res.DataSetId, application.ExternalId, cToken);
                res.DataSet.Fields = res.DataSet.Fields.Where(x => !omitIds.Contains(x.Id)).ToList();    
            }

            // A hidden table keeps its id and position but has an empty name and no fields.
            tables.Add(new ApplicationModelTable
            {
                Id = res.DataSet.Id,

                CanUpdate = flags.CanUpdate,
                CanDuplicate = flags.CanDuplicate,
                CanReadDataSource = flags.CanReadDataSource,

                Name = flags.IsHidden ? string.Empty : NamingHelper.GetDataSetDisplayName(res.DataSet),

                IsHidden = flags.IsHidden,

                X = res.X,
                Y = res.Y,
                Width = res.Width,
                Height = res.Height,

                Fields = flags.IsHidden
                    ? []
                    : res.DataSet.Fields.Select(field => new ApplicationModelTableField
                    {
                        FiledId = field.Id,
                        FieldType = field.FieldType,
                        ColumnName = field.ColumnName,
                        ColumnAlias = field.ColumnAlias,
                        DataType = field.DataType
                    }).ToArray(),
                IsCalendar = flags.IsCalendar,

                CalendarType = calendarData.Type,
                CalendarMinDate = calendarData.MinDate,
                CalendarMaxDate = calendarData.MaxDate,
                CalendarFieldId = calendarData.FieldId,

                IsSchedulePossible = flags.IsSchedulePossible,

                IsToSacPossible = flags.IsToSacPossible
            });
        }

        
        // The update check runs first, and the section access table is appended only if it also
        // succeeds and the table was fetched.
        if (!await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Update,
                cToken: cToken) || !getSectionAccessTableOperation.IsSuccess) 
            return tables;
    
        var sectionAccessTableModel = await GetSectionAccessTableModelAsync(getSectionAccessTableOperation.Result, cToken);
        if(sectionAccessTableModel != null)
            tables.Add(sectionAccessTableModel);
        
        return tables;
    }

    /// <summary>
    /// Maps the section access table into a view table that can always be updated and whose source
    /// can always be read, marked IsSac, with every field typed Native. As written it returns a
    /// table or throws, because FirstAsync throws when no EtlTables row has the table's Id.
    /// </summary>
    private async Task<ApplicationModelTable?> GetSectionAccessTableModelAsync(SectionAccessTableRepositoryModel sectionAccessTable,
        CancellationToken cToken = default)
    {
        var dataSet = await _db.EtlTables.FirstAsync(x => x.Id == sectionAccessTable.Id, cToken);

        // Missing ViewSettings leave X, Y, Width and Height null.
        var result = new ApplicationModelTable
        {
            Id = sectionAccessTable.Id,
            
            CanUpdate = true,
            CanReadDataSource = true,

            Name = _localizer["SectionAccessTable"],

            X = sectionAccessTable.ViewSettings?.X,
            Y = sectionAccessTable.ViewSettings?.Y,
            Width = sectionAccessTable.ViewSettings?.Width,
            Height = sectionAccessTable.ViewSettings?.Height,

            Fields = sectionAccessTable.Fields.Select(field => new ApplicationModelTableField
            {
                FiledId = field.Id,
                FieldType = DataSetFieldType.Native,
                ColumnName = field.ColumnName,
                ColumnAlias = field.ColumnAlias,
                DataType = field.DataType
            })
            .ToArray(),

            IsSac = true,
            IsSchedulePossible = await ZaldeTec.Infrastructure.Extensions.EtlTableModelExtensions.CheckSchedulePossibleAsync(dataSet, _db, cToken)
        };

        return result;
    }
    
    /// <summary>
    /// Calendar data sets skip every per-set resource check: they are never hidden, the source
    /// counts as readable, and they cannot be duplicated, scheduled or sent to the section access
    /// table. canUpdate is computed for both kinds.
    /// </summary>
    private async Task<ApplicationModelTableFlags> GetTableFlagsAsync(ApplicationDataSet res, Application application, ClaimsPrincipal user, bool toSacCheck, CancellationToken cToken = default)
    {
        var isCalendar = res.DataSet.Type == EtlTableType.Calendar;
        var isHidden = false;

        var canReadDataSource = true;
        var canDuplicate = false;
        var canUpdate = await GetCanUpdateFlagAsync(isCalendar, application, res, cToken);
        var isSchedulePossible = false;
        var isToSacPossible = false;
        
        if (!isCalendar)
        {
            isHidden = !await _resourceService.IsResourceAccessible(user, ResourceType.DataSet,
                res.DataSet.Id.ToString(), ZaldeTecOperations.Read, false, cToken);

            canReadDataSource = await _resourceService.IsResourceAccessible(user,
                ResourceType.DataSource, res.DataSet.DataSourceId.ToString(), ZaldeTecOperations.Read, false, cToken);

            canDuplicate = await _resourceService.IsResourceAccessible(user,
                ResourceType.DataSet, res.DataSet.Id.ToString(), ZaldeTecOperations.Duplicate, false, cToken);

            // Scheduling is checked only for a table that is visible, has a readable source and
            // can be updated.
            if (!isHidden && canReadDataSource && canUpdate)
            {
                isSchedulePossible = await res.DataSet.CheckSchedulePossibleAsync(_db, cToken);
            }

            // The section access table check runs only when the app-wide transform check
            // succeeded.
            if (toSacCheck)
            {
                var checkDataSetSacOperation = await _sectionAccessTablesService.CheckDataSetAsync(res.DataSetId, application.Id, cToken);
                isToSacPossible = checkDataSetSacOperation.Status == StatusOperation.Success;
            }
        }

        return new ApplicationModelTableFlags()
        {
            IsCalendar = isCalendar,
            IsHidden = isHidden,

            CanReadDataSource = canReadDataSource,
            CanUpdate = canUpdate,
            CanDuplicate = canDuplicate,

            IsSchedulePossible = isSchedulePossible,
            IsToSacPossible = isToSacPossible,
        };
    }

    /// <summary>
    /// Reads a calendar's settings from the data set parameters. FieldId must parse as an int, or
    /// it becomes null. SingleOrDefault throws if a parameter name appears twice.
    /// </summary>
    private static ApplicationModelTableCalendarData GetTableCalendarData(ApplicationDataSet res, bool isCalendar)
    {
        var parameters = res.DataSet.Parameters;

        var fieldId = int.TryParse(parameters?.SingleOrDefault(p => p.Name == "FieldId")?.Value, out var f) ? f : (int?)null;

        // Example: FieldId "42" gives 42 and "date"; a missing or non-numeric FieldId gives null
        // and "period". For a non-calendar set the type is null.
        var calendarType = isCalendar ? (fieldId.HasValue ? CalendarType.Date : CalendarType.Period).ToString().ToLower() : null;

        // MinDate and MaxDate are passed on as raw strings without parsing.
        return new ApplicationModelTableCalendarData()
        {
            MinDate = parameters?.SingleOrDefault(p => p.Name == "MinDate")?.Value,
            MaxDate = parameters?.SingleOrDefault(p => p.Name == "MaxDate")?.Value,

            FieldId = fieldId,

            Type = calendarType
        };
    }

    /// <summary>
    /// A calendar can be updated when its directory is personal or the user has Update on the
    /// application. Any other data set needs a personal directory and then passes DataSet Update,
    /// DataSet Read and DataSource Read in turn, so a non-personal directory always gives false.
    /// </summary>
    private async Task<bool> GetCanUpdateFlagAsync(bool isCalendar, Application application, ApplicationDataSet res, CancellationToken cToken = default)
    {
        var user = _usersService.GetCurrentUserClaimsPrincipal();
        
        if (isCalendar)
        {
            return application.Directory.DirectoryType == DirectoryType.Personal ||
                await _resourceService.IsResourceAccessible( 
                    user, 
                    ResourceType.Application, 
                    application.Id.ToString(),
                    ZaldeTecOperations.Update, 
                    false, 
                    cToken);   
        }
        
        var canUpdate = application.Directory.DirectoryType == DirectoryType.Personal;

        // Each check runs only while the previous ones passed, which skips the remaining resource
        // calls after the first false.
        if (canUpdate)
        {
            canUpdate = await _resourceService.IsResourceAccessible( 
                user, 
                ResourceType.DataSet, 
                res.DataSet.Id.ToString(),
                ZaldeTecOperations.Update, 
                false, 
                cToken);
        }
        
        if (canUpdate)
        {
            canUpdate = await _resourceService.IsResourceAccessible( 
                user, 
                ResourceType.DataSet, 
                res.DataSet.Id.ToString(),
                ZaldeTecOperations.Read, 
                false, 
                cToken);
        }
        
        if (canUpdate)
        {
            canUpdate = await _resourceService.IsResourceAccessible(
                user,
                ResourceType.DataSource,
                res.DataSet.DataSourceId.ToString(), 
                ZaldeTecOperations.Read, 
                false,
                cToken);
        }

        return canUpdate;
    }
  
    /// <summary>
    /// Returns true at the first readable data set; an empty sequence returns false.
    /// </summary>
    private async Task<bool> CheckIfAnyDataSetReadableAsync(IEnumerable<ApplicationDataSet> dataSets, CancellationToken cToken = default)
    {
        var user = _usersService.GetCurrentUserClaimsPrincipal();
        foreach (var ds in dataSets)
        {
            if (await _resourceService.IsResourceAccessible(user, ResourceType.DataSet, ds.DataSet.Id.ToString(), ZaldeTecOperations.Read, false, cToken))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null when the user cannot update the application, when no section access table
    /// exists, or when that table has no relationship. Otherwise it shapes the relationship so that
    /// the section access table is on the side named by ReductionFieldPosition.
    /// </summary>
    public async Task<ModelRelationshipViewModel?> GetSectionAccessTableRelationshipAsync(int applicationId, CancellationToken cToken = default)
    {
        if (!await _accessCheckerFacade.CheckAsync<Application, int>(applicationId, AllowOperationType.Update, cToken: cToken))
        {
            return null;
        }

        var sectionAccessTableOperation = await _sectionAccessTablesService.GetAsync(applicationId, cToken);
        if (sectionAccessTableOperation.Status != StatusOperation.Success)
        {
            return null;
        }

        var sectionAccessTable = sectionAccessTableOperation.Result;
        var relationship = sectionAccessTable.Relationship;
        if (relationship == null)
        {
            return null;
        }
        
        
        // The table sits on the right unless the position is Left. Example: position Left makes
        // LeftDatasetId the table's Id and LeftFieldId the reduction field. DataSetId!.Value
        // throws if DataSetId is null.
        return relationship.ReductionFieldPosition != ReductionFieldPosition.Left ?
            new ModelRelationshipViewModel() 
            { 
                Id = relationship.Id,
                
                RightDatasetId = sectionAccessTable.Id,
                RightFieldId = relationship.ReductionFieldId,

                LeftDatasetId = relationship.DataSetId!.Value,
                LeftFieldId = relationship.RelatedFieldId,

                IsSac = true
            }
            : new ModelRelationshipViewModel() 
            { 
                Id =  relationship.Id,
                
                LeftDatasetId = sectionAccessTable.Id,
                LeftFieldId = relationship.ReductionFieldId,

                RightDatasetId = relationship.DataSetId!.Value,
                RightFieldId = relationship.RelatedFieldId,

                IsSac = true,
            };
    }

    /// <summary>
    /// Pages through the data sets that could replace one in the model. The listing strategy
    /// depends on the query builder and on the data sets already linked. Each outcome writes a
    /// security audit record: Warning for a missing app or an empty model, Information on success,
    /// and an error record, plus a log entry, for any exception.
    /// </summary>
    public async Task<IOperationResult<PagedList<DataSetForReplace>>> GetDataSetsForReplaceAsync(ParamsForGettingDataSetsForReplace paramsForGettingDataSets, 
        CancellationToken cToken = default)
    {
        try
        {
            var (appId, queryPaging, searchFilter) = paramsForGettingDataSets;
            
            // A zero or negative id throws, and the catch below logs it, audits it and returns an
            // Error.
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(appId);

            // The linked data sets are loaded with the app, because their ids decide the strategy.
            var app = await _db.Applications.Include(x => x.ApplicationDataSets)
                .FirstOrDefaultAsync(x => x.Id == appId, cToken);

            if (app is null)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.DataSetReplacementInModelViewing,
                    ImportanceLevel.Warning,
                    "DataSet",
                    null,
                    null,
                    null,
                    "Failed",
                    "Application is not found",
                    null,
                    null,
                    null
                );
                
                return OperationResult.NotFound<PagedList<DataSetForReplace>>(
                    new ApplicationNotFoundException(appId));
            }

            var dataSetIds = new List<int>();
        
            dataSetIds.AddRange(app.ApplicationDataSets.Select(x => x.DataSetId));

            var dataSetIdsInModel = dataSetIds.ToArray();
            
            // An application with no linked data sets cannot have one replaced, so this returns an
            // Error after auditing.
            if (dataSetIdsInModel is null || dataSetIdsInModel.Length == 0)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.DataSetReplacementInModelViewing,
                    ImportanceLevel.Warning,
                    "DataSet",
                    null,
                    null,
                    null,
                    "Failed",
                    "Application doesn't have data sets for replacement",
                    null,
                    null,
                    null
                );
                    
                return OperationResult.Error<PagedList<DataSetForReplace>>(
                    new ApplicationIsNotLinkedDataSetsException(appId));
            }

            IStrategyForGettingDataSetsForReplace strategyForGettingDataSets;

            // The new query builder uses a single strategy whatever the number of data sets.
            if (app.UsedNewQueryBuilder)
            {
                strategyForGettingDataSets = new StrategyForApplicationUsedNewQueryBuilder(_db, 
                    _accessCheckerFacade, dataSetIdsInModel, queryPaging, searchFilter);
            }
            else
            {
                // Example: one data set plus a section access table uses the DWH strategy, while
                // one data set without it uses the single-dataset strategy.
                switch (dataSetIdsInModel.Length)
                {
                    case 1:
                        strategyForGettingDataSets = (await _sectionAccessTablesService.GetAsync(appId, cToken)).IsSuccess
                            ? new StrategyForDataSetsFromDwh(_db, _accessCheckerFacade, dataSetIdsInModel,
                                queryPaging, searchFilter)
                            : new StrategyForOneDataSetInModel(_db, 
                                _accessCheckerFacade, dataSetIdsInModel[0], queryPaging, searchFilter);
                        break;
                    default:
                    {
                        // With several data sets, any direct data set whose source is not a
                        // warehouse moves the listing to the non-DWH strategy.
                        var existsNotDwhDataSets = await _db.ApplicationDataSets.AnyAsync(x => 
                            x.ApplicationId == appId &&
                            x.DataSet.IsDirect && x.DataSet.DataSource.Category != DataSourceCategory.Datawarehouse, cToken);

                        strategyForGettingDataSets = existsNotDwhDataSets is false 
                            ? new StrategyForDataSetsFromDwh(_db, _accessCheckerFacade, dataSetIdsInModel,
                                queryPaging, searchFilter)
                            : new StrategyForDataSetsIsNotFromDwh(appId, _db, _accessCheckerFacade,
                                dataSetIdsInModel, queryPaging, searchFilter);
                        break;
                    }
                }   
            }
        
            
            // The chosen strategy runs the paged and filtered query itself.
            var dataSetsPaged = await strategyForGettingDataSets.GetDataSetsForReplaceInModelAsync(cToken);
            
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.DataSetReplacementInModelViewing,
                ImportanceLevel.Information,
                "DataSet",
                app.Name,
                app.ExternalId.ToString(),
                null,
                "Success",
                $"Received all datasets for application (appId: {app.ExternalId})",
                null,
                null,
                null
            );
            
            return OperationResult.Success(dataSetsPaged);
        }
        catch (Exception e)
        {
            // The application id is logged from the parameters, because the deconstructed locals
            // are out of scope in the catch.
            _logger.LogError(e, "An error occurred when getting data sets for replace in application with id {applicationId}", paramsForGettingDataSets.ApplicationId);

            await _auditService.AddSecurityAuditRecordErrorAsync(
                SecurityLoggableAction.DataSetReplacementInModelViewing,
                targetType: "DataSet",
                failureReason: e.Message
            );
            
            return OperationResult.Error<PagedList<DataSetForReplace>>(e);
        }
    }

    /// <summary>
    /// Moves an application to the new query builder under a Serializable transaction. It refuses
    /// when the warehouse is not ClickHouse or when any linked data set is direct. It deletes the
    /// application's raw relationships and sets the flag and ModelState.Fine in one save. An
    /// application already switched returns Success without changes.
    /// </summary>
    public async Task<IOperationResult> SwitchToNewQueryBuilderAsync(int applicationId, CancellationToken cToken = default)
    {
        // Declared outside the try so that the catch and finally can reach it; the IfNotNull
        // helpers deal with the case where it stays null.
        IDbContextTransaction? transaction = null;

        try
        {
            // A bad id throws inside the try, so it is logged and returned as an Error.
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);
            
            transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(IsolationLevel.Serializable, cToken);

            // Loaded with tracking, so the changes below are picked up by SaveChangesAsync.
            var app = await _db.Applications.FindAsync([applicationId], cToken);

            if (app == null)
            {
                // Returns before any write, and the finally block still disposes the transaction.
                return OperationResult.NotFound(new ApplicationNotFoundException(applicationId));
            }

            if (app.UsedNewQueryBuilder)
            {
                return OperationResult.Success();
            }

            // The exception is caught below, logged and returned as an Error after rollback.
            if (_databaseSettings.CheckCLickHouseIsDwh() == false)
            {
                throw new InvalidOperationException("New QueryBuilder is not supported in selected DWH type.");
            }

            var dataSets = await _db.ApplicationDataSets
                .AsNoTracking()
                .Include(x => x.DataSet)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => x.DataSet)
                .ToListAsync(cToken);

            // One direct data set is enough to block the switch.
            if (dataSets is { Count: > 0 } && dataSets.Exists(x => x.IsDirect))
            {
                return OperationResult.Error(new DirectDataSetException());
            }

            // The raw relationships are deleted in the same save that sets the flag, so a rollback
            // undoes both.
            var relationships = await _db.ModelRelationshipsRaw
                .Where(x => x.ApplicationId == applicationId)
                .ToArrayAsync(cToken);

            _db.ModelRelationshipsRaw.RemoveRange(relationships);

            app.UsedNewQueryBuilder = true;
            app.ModelState = ModelState.Fine;

            _db.Applications.Update(app);

            // Changes are saved before the commit; if saving fails, the catch rolls back.
            await _db.SaveChangesAsync(cToken);
            await transaction.CommitIfNotNullAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred when switching to new QueryBuilder in application with id {applicationId}.", applicationId);
            
            await transaction.RollbackIfNotNullAsync(cToken);

            return OperationResult.Error(e);
        }
        finally
        {
            // Runs on every path, including the early returns.
            await transaction.DisposeIfNotNullAsync();
        }
    }

    /// <summary>
    /// Replaces one data set with another inside a Serializable transaction. Subscribers are
    /// notified at the Replacing stage, then the replacer runs, then the save, then the Fixed
    /// stage, then the commit. Completed is sent after the commit. BusinessException becomes an
    /// Error result after rollback; any other exception is rolled back and rethrown.
    /// </summary>
    public async Task<IOperationResult> ReplaceDataSetAsync(int applicationId, int currentDataSetId,
        int targetDataSetId, string userId, CancellationToken cToken = default)
    {
        // These argument checks throw directly to the caller, before any transaction is opened.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(currentDataSetId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(targetDataSetId);
        
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        // await using disposes the transaction on every exit, including the early NotFound and
        // Error returns, which leave it uncommitted.
        await using var transaction = await _transactionManager.BeginTransactionAsync(IsolationLevel.Serializable, cToken);
        
        var app = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);

        if (app is null)
            return OperationResult.NotFound(new ApplicationNotFoundException(applicationId));

        // Refuses a target data set that is already linked to the application.
        var existsAnotherDataSet = await _db.ApplicationDataSets.AnyAsync(appDs => 
            appDs.ApplicationId == applicationId && appDs.DataSetId == targetDataSetId, cToken);
        
        if (existsAnotherDataSet)
            return OperationResult.Error(new DataSetHasAlreadyBeenAddedException());
        
        var currentDataSet  = await _db.DataSets.Include(dataSet => dataSet.Fields)
            .FirstOrDefaultAsync(dataSet => dataSet.Id == currentDataSetId, cToken);
        
        if (currentDataSet is null)
            return OperationResult.Error(new DataSetNotFoundException());
        
        var targetDataSet  = await _db.DataSets.Include(dataSet => dataSet.Fields)
            .FirstOrDefaultAsync(dataSet => dataSet.Id == targetDataSetId, cToken);
        
        if (targetDataSet is null)
            return OperationResult.Error(new DataSetNotFoundException());
        
        // Identical ids end here with Success and no notifications, after both data sets have been
        // shown to exist.
        if (currentDataSetId == targetDataSetId)
            return OperationResult.Success();

        // The same storable handler is shared by both subscribers.
        var dataWarehouseStorable = _dataHandlersService.GetDefaultStorableHandler();

        var publisher = _publisherFactory.CreatePublisher();
        
        // Subscribers are notified in the order they are added: the shadow tables cleaner, then
        // the relationships actualizer.
        publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, dataWarehouseStorable, _logger));
        publisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(_db, dataWarehouseStorable, _logger));
        
        // A record message whose stage is changed through with expressions for the later
        // notifications.
        var message = new DataSetReplacingInModelMessage(applicationId, currentDataSetId, targetDataSetId, EventStage.Replacing);

        var successResult = OperationResult.Success();
            
        try
        {
            await publisher.NotifySubscribersAsync(message, cToken);
            // The factory picks the replacer from the app and both data sets; its changes are
            // written by the save that follows.
            await _dataSetReplacersFactory.CrateDataSetReplacer(app, currentDataSet, targetDataSet, userId)
                .ReplaceDataSetAsync(cToken);
            await _db.SaveChangesAsync(cToken);
            // Fixed is sent after the save but before the commit, so these subscribers still run
            // inside the open transaction.
            await publisher.NotifySubscribersAsync(message with {ReplacingStage = EventStage.Fixed}, cToken);
            await transaction.CommitAsync(cToken);
        }
        catch (BusinessException ex)
        {
            // Business rule failures are rolled back and returned as an Error result rather than
            // thrown.
            await transaction.RollbackAsync(cToken);

            return OperationResult.Error(ex);
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync(cToken);
            
            // Rethrows with the original stack trace kept, so the lines below are not reached on
            // this path.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        
        // Sent after the commit and outside the try, so an exception here reaches the caller after
        // the replacement has already been committed.
        await publisher.NotifySubscribersAsync(message with {ReplacingStage = EventStage.Completed}, cToken);
        
        return successResult;
    }

    /// <summary>
    /// Links a data set to an application given by ExternalId and keeps the application's
    /// DatasourceId consistent with it. A null id does nothing. Every query runs with
    /// CancellationToken.None, and all staged changes are written by one SaveChangesAsync at the
    /// end.
    /// </summary>
    public async Task BindDataSetToApplicationAsync(Guid? applicationId, DataSet dataSet)
    {
        if (applicationId is null)
            return;
        
        var application = await _db.Applications.FirstOrDefaultAsync(x => x.ExternalId == applicationId);
        
        if (application is null)
        {
            // The failure is audited before the exception is thrown.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.DataSetModified,
                nameof(dataSet), dataSet.Name, dataSet.Id, "Failed", "Application is not found");
            throw new EntityException(_localizer["ApplicationIsNotFound"]);
        }
        
        var targetDataSource = await _db.DataSources.FirstOrDefaultAsync(x=> x.Id == dataSet.DataSourceId, CancellationToken.None);

        // A DatasourceId of 0 means no source is assigned yet. Example: the data set's source is 7
        // and it does not use the DWH, so the app gets 7.
        if (application.DatasourceId == 0)
        {
            // Assignment to a model for the first time.
            if (_dwhService.UseDwh(dataSet))
            {
                // FirstAsync throws when no source has the Datawarehouse category.
                application.DatasourceId = (await _db.DataSources.FirstAsync(x => x.Category == DataSourceCategory.Datawarehouse,
                    CancellationToken.None)).Id;
            }
            else
                application.DatasourceId = targetDataSource.Id;
                
            _db.Applications.Update(application);
        }
        else if (application.DatasourceId != targetDataSource.Id) // Application already includes datasets from another data source.
        {
            // A DWH data set moves the application to the warehouse source even when data sets
            // from other sources are already linked; the tracked entity is saved at the end.
            if (_dwhService.UseDwh(dataSet))
            {
                application.DatasourceId = (await _db.DataSources.FirstAsync(x => x.Category == DataSourceCategory.Datawarehouse,
                    CancellationToken.None)).Id;
            }
            else
            {
                // Checking what other datasets exist in the application.
                if (await _db.ApplicationDataSets.AnyAsync(x => x.ApplicationId == application.Id))
                {
                    // A non-DWH data set from a second source is refused while the application
                    // still has any linked data set.
                    throw new EntityException(_dataSetLocalizer["AppAlreadyHasDatasetsFromDifferentDataSource"]);
                }

                application.DatasourceId = targetDataSource.Id;
                _db.Applications.Update(application);
            }
        }
        
        // The link row is staged and written by the final save.
        var applicationDataSet = new ApplicationDataSet
        {
            ApplicationId = application.Id,
            DataSetId = dataSet.Id
        };
            
        await _db.AddAsync(applicationDataSet);

        // The source link uses the data set's own source id even when the application was moved to
        // the warehouse source.
        var applicationDataSource = await _db.ApplicationDataSources
            .FirstOrDefaultAsync(x => x.ApplicationId == application.Id && x.DataSourceId == targetDataSource.Id);

        // The source link row is added only once per application and source pair.
        if (applicationDataSource is null)
        {
            applicationDataSource = new ApplicationDataSource
            {
                ApplicationId = application.Id,
                DataSourceId = targetDataSource.Id
            };
                
            await _db.AddAsync(applicationDataSource);
        }
        
        // The application update, the data set link and any new source link are written together.
        await _db.SaveChangesAsync();
    }
}
