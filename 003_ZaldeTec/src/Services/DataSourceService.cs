/*
 * Manages data source records: it lists them as paged view models filtered by the caller's access
 * rights, creates new ones, and answers single lookups such as the warehouse source, a folder
 * path, admin-related details and the source linked to an application. The listing methods build
 * one Entity Framework query each: an access filter from the access checker facade comes first,
 * then a projection to a view model, then the request's filter, ordering and paging extensions.
 * Creation runs a fixed chain of checks, and most failed checks write a "Failed" audit record
 * before returning. When all checks pass, it inserts the entity and, for file and folder
 * categories, loads its data inside one transaction. Most public methods turn exceptions into
 * IOperationResult errors instead of throwing, but GetSourceablesAsync, GetDwhAsync and
 * GetDataSourceByApplicationIdAsync return plain values and let exceptions propagate.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataHandlers;
using ZaldeTec.Services.Access;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl.Sourceable;
using DataSetNotFoundException = ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions.DataSetNotFoundException;

namespace ZaldeTec.Services;

public sealed class DataSourceService : IDataSourceService
{
    private readonly IAuditService _auditService;
    private readonly IDataHandlersService _dataHandlersService;
    /// <summary>
    /// Data source messages come from this controller's resources, while the data-set-not-found
    /// message in GetModifiableDataSourceAsync comes from the data sets controller's resources held
    /// in the next field.
    /// </summary>
    private readonly IStringLocalizer<ZaldeTec.ApiControllers.DataSources.DataSourcesApiController> _localizer;
    private readonly IStringLocalizer<ZaldeTec.ApiControllers.DataSets.DataSetsApiController> _dataSetLocalizer;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    /// <summary>
    /// Read once from options in the constructor and used only to add database schema parameters to
    /// file-category sources during creation.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly ILogger<DataSourceService> _logger;
    private readonly IMapper _mapper;
    /// <summary>
    /// Supplies the read filters for listings, the create check and per-entity allowed-operation
    /// strings, and also filters in-memory type lists by Create rights.
    /// </summary>
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IRelatedEntitiesService _relatedEntitiesService;
    /// <summary>
    /// Wraps the build and execute phases of the paginated query in separately named trace scopes,
    /// so their timings are logged apart.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    public DataSourceService(
        IAuditService auditService,
        IDataHandlersService dataHandlersService,
        IStringLocalizer<ZaldeTec.ApiControllers.DataSources.DataSourcesApiController> localizer,
        IStringLocalizer<ZaldeTec.ApiControllers.DataSets.DataSetsApiController> dataSetLocalizer,
        ZaldeTecDatabaseContext db,
        IUsersService usersService,
        IOptions<DatabaseSettings> databaseSettings,
        ILogger<DataSourceService> logger,
        IMapper mapper,
        IAccessCheckerFacade accessCheckerFacade,
        IRelatedEntitiesService relatedEntitiesService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _auditService = auditService;
        _dataHandlersService = dataHandlersService;
        _localizer = localizer;
        _dataSetLocalizer = dataSetLocalizer;
        _db = db;
        _usersService = usersService;
        _databaseSettings = databaseSettings.Value;
        _logger = logger;
        _mapper = mapper;
        _accessCheckerFacade = accessCheckerFacade;
        _relatedEntitiesService = relatedEntitiesService;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Delegates to GetDataSourceAsync with no extra filter. Any exception, cancellation included,
    /// becomes an Error result, whereas GetPaginatedDataSourcesAsync turns cancellation into Abort.
    /// </summary>
    public async Task<IOperationResult<PagedList<DataSourceViewModel>>> GetAllDataSourceAsync(
        DataSourcePageRequest input, CancellationToken cToken = default)
    {
        try
        {
            PagedList<DataSourceViewModel> sourcesPageList = await GetDataSourceAsync(input, null, cToken);
            return OperationResult.Success(sourcesPageList);
        }
        catch (Exception e)
        {
            return OperationResult.Error<PagedList<DataSourceViewModel>>(e);
        }
    }

    /// <summary>
    /// The access filter is applied to data sets, not to the data sources themselves, so a source
    /// is listed only when the user may read at least one of its data sets.
    /// </summary>
    public async Task<IOperationResult<PagedList<DataSourceViewModel>>> GetPaginatedDataSourcesAsync(
        DataSourcePageRequest input, CancellationToken cToken = default)
    {
        try
        {
            IQueryable<DataSet> dataSetsQuery = _db.DataSets;

            // WithTrace logs this access-filter step under the given name before the filtered data
            // set query is returned.
            dataSetsQuery = await _accessCheckerFacade.WithTrace("Apply data set access filter")
                .AddAccessFilterAsync<DataSet, int>(dataSetsQuery, AllowOperationType.Read, cToken);

            IQueryable<DataSourceViewModel> pageQuery;
            using (TraceEventsLogScope<TraceEventsLog> _ = _traceEventsLogger.DeriveTraceEventsLogScope("Build paginated data sources query"))
            {
                // The readable data set query stays unexecuted and is inlined as a subquery on
                // distinct source ids. A missing search text becomes empty, and Contains on an
                // empty string matches every name, so no search returns all sources. Matching is
                // case-insensitive because both sides are lowered, and it hits either the source
                // name or the name of any of its data sets. Both flags come from the source's full
                // data set collection.
                pageQuery = _db.DataSources
                    .Where(ds => dataSetsQuery.Select(x => x.DataSourceId).Distinct().Contains(ds.Id))
                    .Include(ds => ds.DataSets)
                    .Include(ds => ds.Owner)
                    .AsNoTracking()
                    .ApplyDefaultDataSourceOrdering(input.SelectedDataSources)
                    .Where(ds => ds.Name.ToLower().Contains((input.SearchText ?? string.Empty).ToLower()) ||
                                 ds.DataSets.Any(d => d.Name.ToLower().Contains((input.SearchText ?? string.Empty).ToLower())))
                    .Select(s => new DataSourceViewModel
                    {
                        Id = s.Id,
                        Name = s.Name,
                        Description = s.Description,
                        Type = NamingHelper.GetEnumDescriptionOrName(s.DataSourceType),
                        Category = (int)s.Category,
                        DataSourceTypeId = s.DataSourceType,
                        HasDirectDataSets = s.DataSets.ToList().Any(ds => ds.IsDirect),
                        HasLoadableDataSets = s.DataSets.ToList().Any(ds => !ds.IsDirect),
                        OwnerName = s.Owner != null ? s.Owner.UserName : string.Empty
                    })
                    .ApplyFilter(input)
                    .ApplyOrdering(input);
            }

            PagedList<DataSourceViewModel> sourcesPageList;
            // ToPagedListAsync is where the query above actually runs against the database, which
            // is why it has its own trace scope.
            using (TraceEventsLogScope<TraceEventsLog> _ = _traceEventsLogger.DeriveTraceEventsLogScope("Execute paginated data sources query"))
            {
                sourcesPageList = await pageQuery.ToPagedListAsync(input, cToken);
            }

            return OperationResult.Success(sourcesPageList);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<PagedList<DataSourceViewModel>>();
        }
        catch (Exception e)
        {
            return OperationResult.Error<PagedList<DataSourceViewModel>>(e);
        }
    }

    /// <summary>
    /// Lists the sources a given data set could be moved into. The lookup of the data set sits
    /// outside the try block, so its exceptions propagate instead of becoming an Error result.
    /// </summary>
    public async Task<IOperationResult<PagedList<DataSourceViewModel>>> GetModifiableDataSourceAsync(
        DataSourcePageRequest input, int dataSetId, CancellationToken cToken = default)
    {
        // A data set with no data source counts as missing, so the not-found result also covers an
        // orphaned data set.
        var selectedDataSet = await _db.DataSets
            .Where(ds => ds.Id == dataSetId && ds.DataSource != null)
            .Select(ds => new
            {
                ds.DataSourceId,
                ds.IsDirect
            })
            .FirstOrDefaultAsync(cToken);

        if (selectedDataSet == null)
        {
            return OperationResult.NotFound<PagedList<DataSourceViewModel>>(
                new DataSetNotFoundException(_dataSetLocalizer["DataSetNotFound"].ToString()));
        }

        // A direct data set may only move to sources that allow direct data sets (OnlyDirect), and a
        // loaded data set only to sources that allow data transfer (OnlyDataTransfer). Sources
        // restricted to None accept either kind.
        List<DatasetCreationRestriction> allowedTypes = !selectedDataSet.IsDirect
            ? [DatasetCreationRestriction.None, DatasetCreationRestriction.OnlyDataTransfer]
            : [DatasetCreationRestriction.None, DatasetCreationRestriction.OnlyDirect];

        // Kept as an expression so that it translates to SQL, with allowedTypes becoming an IN
        // list. File-category sources and the source named by CurrentDataSourceId are always
        // excluded. For example, a direct data set offers only sources restricted to None or
        // OnlyDirect.
        Expression<Func<DataSource, bool>> filter = ds =>
            ds.Category != DataSourceCategory.File
            && ds.Id != input.CurrentDataSourceId
            && allowedTypes.Contains(ds.DatasetCreationRestrictionType);

        try
        {
            PagedList<DataSourceViewModel> sourcesPageList = await GetDataSourceAsync(input, filter, cToken);
            return OperationResult.Success(sourcesPageList);
        }
        catch (Exception e)
        {
            return OperationResult.Error<PagedList<DataSourceViewModel>>(e);
        }
    }

    /// <summary>
    /// Works in two passes over one query. First, the caller's optional filter and then the read
    /// access filter narrow the sources, which are projected, searched, ordered and paged. Second,
    /// the same filtered query is cut down to the ids on the page so that allowed-operation strings
    /// are computed only for those rows.
    /// </summary>
    private async Task<PagedList<DataSourceViewModel>> GetDataSourceAsync(DataSourcePageRequest input, Expression<Func<DataSource, bool>>? filter = null, CancellationToken cToken = default)
    {
        IQueryable<DataSource> dataSourceQueryable = _db.DataSources.AsNoTracking();

        if (filter != null)
        {
            dataSourceQueryable = dataSourceQueryable.Where(filter);
        }

        // The access filter is added after the caller's filter, so both conditions apply together.
        dataSourceQueryable = await _accessCheckerFacade.AddAccessFilterAsync<DataSource, int>(dataSourceQueryable, AllowOperationType.Read, cToken);

        // ToPagedList runs synchronously, so this query executes here, before the modifiers are
        // fetched.
        PagedList<DataSourceViewModel> sourcesPageList = dataSourceQueryable.Include(d => d.Owner).Select(d => new DataSourceViewModel()
            {
                Id = d.Id,
                Name = d.Name,
                Description = d.Description ?? string.Empty,
                Type = d.DataSourceType.ToString(),
                DataSourceTypeId = d.DataSourceType,
                OwnerId = d.OwnerId,
                OwnerName = d.Owner == null ? string.Empty : d.Owner.UserName,
                CreateDate = d.CreateDate,
                Category = (int)d.Category
            })
            .ApplySearchFilter(input, true)
            .ApplyFilter(input)
            .OrderByDescending(x => x.CreateDate)
            .ApplyOrdering(input)
            .ToPagedList(input);

        // The page ids are an in-memory list that Entity Framework sends as an IN list. Because it
        // reuses the access-filtered query, modifiers are asked for only for rows the user could
        // read.
        dataSourceQueryable = dataSourceQueryable.Where(d => sourcesPageList.Data.Select(x => x.Id).Contains(d.Id));
        Dictionary<int, string> accessModifiersByEntity = (await _accessCheckerFacade.WithModifiers<DataSource, int>(dataSourceQueryable, cToken))
            .SelectEntityId<DataSource, int>()
            .ToDictionary(x => x.Entity, b => b.GetAllowedOperationsString());

        foreach (var entity in sourcesPageList.Data)
        {
            // The dictionary indexer throws KeyNotFoundException for any page id that has no
            // modifiers entry.
            entity.AccessModifiers = new ResourceModifierViewModel
            {
                Self = accessModifiersByEntity[entity.Id]
            };
        }

        return sourcesPageList;
    }

    /// <summary>
    /// The checks run in this order: restriction validity, create rights, known category, unique
    /// name, then required parameters. Only the restriction check fails without an audit record.
    /// The steps before the try block are not guarded, so their exceptions propagate to the caller.
    /// </summary>
    public async Task<IOperationResult<int>> CreateDataSourceAsync(
        CreateDataSourceRequest dataSourceParameters, ClaimsPrincipal user)
    {
        // A missing restriction means None.
        var datasetRestrictionType = dataSourceParameters.DatasetCreationRestriction ?? DatasetCreationRestriction.None;

        if (!IsCreationRestrictionValidForDataSource(datasetRestrictionType, (DataSourceType)dataSourceParameters.TypeId))
        {
            return OperationResult.Error<int>(new Exception($"{_localizer["FileAndApiTypeDataTransferRestrictionRequired"]}"));
        }

        // CheckCreateAsync receives this entity before Category and OwnerId are assigned, since
        // both are set only after parameter validation.
        DataSource db = new()
        {
            Name = dataSourceParameters.Name,
            DataSourceType = (DataSourceType)dataSourceParameters.TypeId,
            Description = dataSourceParameters.Description,
            // Only the warehouse source may write (check constraint PK_AccessDataType).
            AccessDataType = ZaldeTec.Models.Enums.AccessDataType.Read,
            Parameters = [],
            DatasetCreationRestrictionType = datasetRestrictionType
        };

        if (!await _accessCheckerFacade.CheckCreateAsync<DataSource, int>(db))
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSource",
                dataSourceParameters.Name, 0, "Failed", "AccessDenied");
            return OperationResult.AccessDenied<int>();
        }

        // Maps the type to its category through the handler service, and an unmapped type fails
        // here.
        if (!_dataHandlersService.TryGetDataSourceCategory((DataSourceType)dataSourceParameters.TypeId,
                out DataSourceCategory dataSourceCategory))
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSource",
                dataSourceParameters.Name, 0, "Failed", "Unknown Data connection type");
            return OperationResult.Error<int>(
                new Exception($"{_localizer["UnknownDataSourceType"]}"));
        }

        // The name comparison runs in the database, so its collation decides whether names
        // differing only in case count as duplicates.
        if (await _db.DataSources.AnyAsync(x => x.Name == dataSourceParameters.Name))
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSource",
                dataSourceParameters.Name, 0, "Failed", "Data connection with the same name already exists");
            return OperationResult.Error<int>(
                new Exception($"{_localizer["DataSourceWithSameNameAlreadyExists"]}"));
        }

        try
        {
            IDataSource dataSource = _dataHandlersService.GetDataSourceHandler((DataSourceType)dataSourceParameters.TypeId);
            // A repeated key in Params makes ToDictionary throw, and the outer catch returns that
            // as an Error result.
            Dictionary<string, string> fieldParameters = dataSourceParameters.Params.ToArray()
                .ToDictionary(k => k.Key, v => v.Value.ToString());
            // Only required, non-encrypted parameters are checked. For example, if the handler
            // declares a required host and a required encrypted password, a request with host ""
            // is rejected, while one with host "x" and no password passes this check.
            string[] requiredParams = (from w in dataSource.GetDataSourceParameters() where w.Required where !w.IsEncrypted select w.Name).ToArray();
            if (requiredParams.Any(a => !fieldParameters.ContainsKey(a) || string.IsNullOrEmpty(fieldParameters[a])))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSource",
                    dataSourceParameters.Name, 0, "Failed", "Required fields are not specified");
                return OperationResult.Error<int>(
                    new Exception($"{_localizer["RequiredFieldsAreNotSpecified"]}"));
            }

            // The creating user becomes the owner.
            string userId = await _usersService.GetCurrentUserIdAsync();
            db.Category = dataSourceCategory;
            db.OwnerId = userId;

            // The handler turns the raw field values into parameter rows, and every one of them is
            // attached to the new entity.
            IReadOnlyList<DataSourceParameter> selectedParams = dataSource.PrepareDataSourceDatabaseParameters(fieldParameters);
            foreach (var param in selectedParams)
            {
                db.Parameters.Add(param);
            }

            if (dataSourceCategory.IsFileSourceCategory())
            {
                db.AddDatabaseSchemeParameters(_databaseSettings);
            }

            // SaveChangesAsync inside the transaction gives the entity its database Id before the
            // load runs, and rolling back on any load failure leaves no half-created source row.
            await using (IDbContextTransaction transaction = await _db.Database.BeginTransactionAsync())
            {
                _db.Add(db);
                await _db.SaveChangesAsync();

                DataSourceCategory[] dataLoadCategories =
                [
                    DataSourceCategory.File,
                    DataSourceCategory.Folder
                ];

                // Only File and Folder categories load data at creation. Other categories are
                // committed right after the insert.
                if (dataLoadCategories.Contains(dataSourceCategory))
                {
                    try
                    {
                        // Each known load failure maps to its own localized message. Every handler
                        // rolls the transaction back before returning.
                        await _dataHandlersService.GetDefaultStorableHandler()
                            .LoadDataIntoTempTableAsync(db);
                    }
                    catch (DatabaseNotExistException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new Exception($"{_localizer["DatabaseNotExist"]}"));
                    }
                    catch (FileNotFoundException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new Exception($"{_localizer["FileNotFound"]}"));
                    }
                    catch (DirectoryNotFoundException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new Exception($"{_localizer["DirectoryNotFound"]}"));
                    }
                    catch (ExcelSheetHasNoRecordsException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new Exception($"{_localizer["ExcelSheetHasNoRecords"]}"));
                    }
                    catch (FileHasNoRecordsException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new Exception($"{_localizer["FileHasNoRecords"]}"));
                    }
                    catch (Exception ex)
                    {
                        // Unexpected load errors are logged, and their message is appended to the
                        // localized text.
                        await transaction.RollbackAsync();
                        _logger.LogError(ex, "An error occured while loading data into data warehouse");
                        return OperationResult.Error<int>(
                            new Exception($"{_localizer["DataLoadErrorOccured"]}: {ex.Message}"));
                    }
                }

                // Also reached directly for categories that load nothing. The success audit record
                // is written only after the commit, using the Id assigned by the insert.
                await transaction.CommitAsync();
            }

            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSource",
                db.Name, db.Id, "Success", "Data connection was created");

            return OperationResult.Success(db.Id);
        }
        catch (Exception e)
        {
            // Failures outside the load handlers, such as the handler lookup, a duplicate
            // parameter key or the insert itself, end here. Leaving the await using block without
            // a commit disposes the transaction, which rolls it back in Entity Framework.
            _logger.LogError(e, "An error occured while creating source");
            return OperationResult.Error<int>(e);
        }
    }

    /// <summary>
    /// Merges readable non-direct data sets and readable data sources into one paged list of a
    /// single view model type. With IsDwh true, only sources restricted to None or OnlyDataTransfer
    /// remain, alongside all readable data sets. With IsDwh false, data sets are dropped, and
    /// sources are limited to None or OnlyDirect and optionally to one id. With no restrictions or
    /// a null IsDwh, nothing extra is filtered.
    /// </summary>
    public async Task<PagedList<SourceableViewModel>> GetSourceablesAsync(SourceablePageRequest request, CancellationToken cToken = default)
    {
        var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

        IQueryable<DataSource> dataSourceQueryable = await _accessCheckerFacade.GetAccessibleResourcesAsync<DataSource, int>(AllowOperationType.Read, cToken);
        // Direct data sets are never offered as sourceables.
        IQueryable<DataSet> queryDataSets = await _accessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(AllowOperationType.Read, cToken);
        queryDataSets = queryDataSets.Where(ds => !ds.IsDirect);

        if (request.ModelRestrictions != null)
        {
            if (request.ModelRestrictions.IsDwh == true)
            {
                dataSourceQueryable = dataSourceQueryable.Where(ds =>
                    ds.DatasetCreationRestrictionType == DatasetCreationRestriction.None ||
                    ds.DatasetCreationRestrictionType == DatasetCreationRestriction.OnlyDataTransfer
                );
            }
            else if (request.ModelRestrictions.IsDwh == false)
            {
                // An always-false condition empties the data set branch while keeping a query that
                // Concat can still combine with the sources.
                queryDataSets = queryDataSets.Where(ds => false);

                if (request.ModelRestrictions.DataSourceId != null)
                {
                    dataSourceQueryable = dataSourceQueryable.Where(ds =>
                        ds.Id == request.ModelRestrictions.DataSourceId);
                }

                dataSourceQueryable = dataSourceQueryable.Where(ds =>
                    ds.DatasetCreationRestrictionType == DatasetCreationRestriction.None ||
                    ds.DatasetCreationRestrictionType == DatasetCreationRestriction.OnlyDirect
                );
            }
        }

        // Both sides project to the same view model so that Concat can join them into one query.
        // The final order comes from DateCreated and the request, not from concatenation order.
        var dataSourcesQueryable = dataSourceQueryable.ProjectTo<SourceableViewModel>(_mapper.ConfigurationProvider);
        var dataSetsQueryable = queryDataSets.ProjectTo<SourceableViewModel>(_mapper.ConfigurationProvider);

        var pagedList = await dataSetsQueryable.Concat(dataSourcesQueryable)
            .AttachOwnerNames(_usersService.GetAllUsers)
            .ApplyFilter(request)
            .OrderByDescending(x => x.DateCreated)
            .ApplyOrdering(request)
            .ApplyRelevation(request)
            .ToPagedListAsync(request, cToken);

        return pagedList;
    }

    /// <summary>
    /// SingleAsync throws when no source, or more than one, is a DWH source with ReadAndWrite
    /// access. Its parameters are loaded with it.
    /// </summary>
    public Task<DataSource> GetDwhAsync(CancellationToken cToken = default)
    {
        return _db.DataSources.Include(s => s.Parameters).SingleAsync(s => s.Category == DataSourceCategory.DWH &&
                                                                           s.AccessDataType == ZaldeTec.Models.Enums.AccessDataType.ReadAndWrite, cToken);
    }

    /// <summary>
    /// The known handler types are wrapped in unsaved DataSource objects only so that the Create
    /// access filter can judge them. The result is sorted by category order, then by type, and that
    /// LINQ ordering is deferred until the caller enumerates it.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<DataSourceTypeViewModel>>> GetDataSourceTypesByAccessAsync()
    {
        try
        {
            var dataSources = DataHandlerHelper.GetDataSourceTypes().Select(s => new DataSource
            {
                Name = s.Title,
                DataSourceType = s.Type,
                Category = s.DataSourceCategory
            }).ToArray();

            // Create rights, not Find rights, decide which types are offered.
            var allowedDataSources = await _accessCheckerFacade.AddAccessFilterAsync<DataSource, int>(dataSources, AllowOperationType.Create);
            var result = allowedDataSources
                .Select(s => new DataSourceTypeViewModel()
                {
                    Type = s.DataSourceType,
                    DataSourceCategory = s.Category
                })
                .OrderBy(x => x.DataSourceCategory.GetOrder())
                .ThenBy(x => x.Type);

            return OperationResult.Success(result);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка при получении списка типов источников данных");
            return OperationResult.Error<IEnumerable<DataSourceTypeViewModel>>(e);
        }
    }

    public async Task<IOperationResult<AdminDataSourceRelatedDto>> GetAdminDataSourceRelatedAsync(int dataSourceId)
    {
        // Zero and negative ids are reported as an Error wrapping ArgumentNullException, not as
        // NotFound.
        if (dataSourceId <= 0)
        {
            return OperationResult.Error<AdminDataSourceRelatedDto>(new ArgumentNullException(nameof(dataSourceId)));
        }

        // The id filter is applied after the projection and is translated back through the mapping
        // into SQL.
        var dataSrc = await _db.DataSources.AsNoTracking().ProjectTo<AdminDataSourceRelatedDto>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(f => f.Id == dataSourceId);
        if (dataSrc == null)
        {
            return OperationResult.NotFound<AdminDataSourceRelatedDto>();
        }

        // OwnerName stays null when no user matches OwnerId.
        ZaldeTecUser? user = await _usersService.GetUserByIdAsync(dataSrc.OwnerId);
        dataSrc.OwnerName = user?.UserName;
        dataSrc.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(dataSourceId, ResourceType.DataSource);

        return OperationResult.Success(dataSrc);
    }

    /// <summary>
    /// A source that exists but is not of the Folder type is reported the same way as a missing
    /// one. The path comes from the "file_name" parameter, and when that parameter is absent the
    /// result is NotFound with the directory-not-found message.
    /// </summary>
    public async Task<IOperationResult<FolderPathWrapper>> GetFolderPathAsync(int dataSourceId, CancellationToken cToken = default)
    {
        DataSource? dataSource = await _db.DataSources
            .Include(dataSource => dataSource.Parameters)
            .AsNoTracking()
            .FirstOrDefaultAsync(dataSource => dataSource.Id == dataSourceId, cToken);

        if (dataSource == null || dataSource.DataSourceType != DataSourceType.Folder)
        {
            return OperationResult.NotFound<FolderPathWrapper>(
                new DataSourceNotFoundException(_localizer["FolderDataSourceIsNotFound"].ToString()));
        }

        DataSourceParameter? fileNameParameter = dataSource.Parameters.Where(p => p.Name == "file_name")
            .FirstOrDefault();

        if (fileNameParameter == null)
        {
            return OperationResult.NotFound<FolderPathWrapper>(
                _localizer["DirectoryNotFound"].ToString());
        }

        return OperationResult.Success(new FolderPathWrapper(NormalizeFolderPath(fileNameParameter.Value)));
    }

    /// <summary>
    /// Ensures the path ends in a separator, so "/data/in" becomes "/data/in/" where the separator
    /// is '/'. Null, empty and whitespace-only paths, and paths that already end in a separator,
    /// come back unchanged.
    /// </summary>
    private static string NormalizeFolderPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        if (!Path.EndsInDirectorySeparator(path))
        {
            path += Path.DirectorySeparatorChar;
        }

        return path;
    }

    /// <summary>
    /// Returns a source linked to the application through ApplicationDataSources, or null when none
    /// is linked. The query has no ordering, so with several links which one comes back is not
    /// fixed.
    /// </summary>
    public Task<DataSource?> GetDataSourceByApplicationIdAsync(int applicationId, CancellationToken cToken = default)
    {
        return _db.DataSources
            .FirstOrDefaultAsync(ds => _db.ApplicationDataSources.Where(ads => ads.ApplicationId == applicationId)
                .Any(ads => ads.DataSourceId == ds.Id), cToken);
    }

    /// <summary>
    /// Used only by CreateDataSourceAsync, where it runs before the access check and before any
    /// audit record is written.
    /// </summary>
    private bool IsCreationRestrictionValidForDataSource(DatasetCreationRestriction datasetRestrictionType,
        DataSourceType dataSourceType)
    {
        // Sources of the API, file and folder types listed here must be created with
        // OnlyDataTransfer, and every other type accepts any restriction. For example, an Excel
        // source sent with no restriction defaults to None and is rejected, while the same source
        // sent with OnlyDataTransfer passes.
        return dataSourceType is not (DataSourceType.RestAPI
            or DataSourceType.Folder
            or DataSourceType.Excel
            or DataSourceType.CSV
            or DataSourceType.QVD
            or DataSourceType.XML
            or DataSourceType.JSON)
            || datasetRestrictionType == DatasetCreationRestriction.OnlyDataTransfer;
    }
}
