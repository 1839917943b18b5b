/*
 * Lists, creates and inspects data sources for the current user, with access checks applied to the
 * queries that read them. Both list endpoints that return only data sources share one private
 * helper. It loads the readable sources, adds owner names and access strings, then searches,
 * orders and pages them in memory. Another listing starts from readable data sets instead, and a
 * fourth merges sources and data sets into one pageable list of load targets. Creation validates
 * access, type, name and required fields, then saves inside a transaction that also loads file or
 * folder data and rolls back if the load fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Models;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl.Sourceable;
using ZaldeTec.Services.Helpers;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Services.Models;

namespace ZaldeTec.Services;

/// <summary>
/// Сервис для работы с источниками данных
/// </summary>
public sealed class DataSourceService : IDataSourceService
{
    private readonly IResourceService _resourceService;
    private readonly AuditService _auditService;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IStringLocalizer<DataSourcesApiController> _localizer;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    /// <summary>
    /// Read once from the options in the constructor; used only when a new source has a file
    /// category, to add database scheme parameters.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly ILogger<DataSourceService> _logger;
    private readonly IResourceMediator _resourceMediator;
    private readonly IMapper _mapper;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IRelatedEntitiesService _relatedEntitiesService;

    /// <summary>
    /// Ctor.
    /// </summary>
    public DataSourceService(
        IResourceService resourceService,
        AuditService auditService,
        IDataHandlersService dataHandlersService,
        IStringLocalizer<DataSourcesApiController> localizer,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer,
        ZaldeTecDatabaseContext db,
        IUsersService usersService,
        IOptions<DatabaseSettings> databaseSettings,
        ILogger<DataSourceService> logger,
        IResourceMediator resourceMediator,
        IMapper mapper,
        IAccessCheckerFacade accessCheckerFacade,
        IRelatedEntitiesService relatedEntitiesService)
    {
        _resourceService = resourceService;
        _auditService = auditService;
        _dataHandlersService = dataHandlersService;
        _localizer = localizer;
        _dataSetLocalizer = dataSetLocalizer;
        _db = db;
        _usersService = usersService;
        _databaseSettings = databaseSettings.Value;
        _logger = logger;
        _resourceMediator = resourceMediator;
        _mapper = mapper;
        _accessCheckerFacade = accessCheckerFacade;
        _relatedEntitiesService = relatedEntitiesService;
    }

    /// <summary>
    /// Получение всех источников(пагинированных)
    /// </summary>
    /// <param name="input"> Фильтры </param>
    /// <param name="cToken"> Токен отмены </param>
    public async Task<IOperationResult<PagedList<DataSourceViewModel>>> GetAllDataSourceAsync(
        DataSourcePageRequest input,
        CancellationToken cToken = default)
    {
        try
        {
            // No source id is excluded here, so every readable source is listed. Because the catch
            // takes any exception, a cancellation also comes back as an error result, not as an
            // abort.
            return OperationResult.Success(await GetDataSourceAsync(input, cToken: cToken));
        }
        catch (Exception exception)
        {
            return OperationResult.Error<PagedList<DataSourceViewModel>>(exception);
        }
    }


    /// <summary>
    /// Получение указанного количества источников с пагинацией
    /// </summary>
    /// <param name="input"> Фильтры </param>
    /// <param name="cToken"> Токен отмены </param>
    public async Task<IOperationResult<PagedList<DataSourceViewModel>>> GetPaginatedDataSourcesAsync(
        DataSourcePageRequest input,
        CancellationToken cToken = default)
    {
        try
        {
            // The user id is fetched without the cancellation token, unlike in the shared helper.
            string userId = await _usersService.GetCurrentUserIdAsync();

            // The access filter is applied to data sets, not to sources. A source is listed when
            // the user can read at least one of its data sets, so a source with no data sets never
            // appears.
            IQueryable<DataSet> dataSetsQuery = _db.DataSets;
            dataSetsQuery = await _accessCheckerFacade.AddAccessFilterAsync<DataSet, int>(dataSetsQuery, AllowOperationType.Read, userId, cToken);

            // The distinct data-set source ids stay a subquery inside the translated query. The
            // matching sources are fully loaded, and text search and paging then run in memory on
            // that list.
            List<DataSource> sources = await _db.DataSources
                .Where(ds => dataSetsQuery.Select(x => x.DataSourceId).Distinct().Contains(ds.Id))
                .Include(ds => ds.DataSets)
                .AsNoTracking()
                .ApplyDefaultDataSourceOrdering(input.SelectedDataSources)
                .ToListAsync(cToken);

            PagedList<DataSourceViewModel> dataSources = sources
                .FilterBySearchText(input.SearchText)
                .Select(s =>
                {
                    // The included collection holds all data sets of the source, not only the
                    // readable ones, so both flags below reflect every data set. A source with one
                    // direct and one loadable set gets both flags set to true.
                    List<DataSet> dataSets = s.DataSets?.ToList() ?? new List<DataSet>();

                    return new DataSourceViewModel
                    {
                        Id = s.Id,
                        Name = s.Name,
                        Description = s.Description,
                        Type = NamingHelper.GetEnumDescriptionOrName(s.DataSourceType),
                        Category = (int)s.Category,
                        DataSourceTypeId = s.DataSourceType,
                        HasDirectDataSets = dataSets.Any(ds => ds.IsDirect),
                        HasLoadableDataSets = dataSets.Any(ds => !ds.IsDirect)
                    };
                })
                .AsQueryable()
                .ToPagedList(input);

            return OperationResult.Success(dataSources);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns an abort result with a null payload instead of an error.
            return OperationResult.Abort<PagedList<DataSourceViewModel>>(null);
        }
        catch (Exception exeption)
        {
            return OperationResult
                .Error<PagedList<DataSourceViewModel>>(exeption);
        }
    }

    /// <summary>
    /// Метод получения источников, в которых можно загрузить набор данных.
    /// </summary>
    /// <param name="input">
    /// Фильтры для получения источников данных.
    /// </param>
    /// <param name="dataSetId">
    /// Id набора данных, для которого нужно вывести список пригодных источников данных для загрузки.
    /// </param>
    /// <param name="cToken">
    /// Токен отмены.
    /// </param>
    /// <returns>
    /// Список пагинированных источников данных.
    /// </returns>
    public async Task<IOperationResult<PagedList<DataSourceViewModel>>> GetModifiableDataSourceAsync(
        DataSourcePageRequest input,
        int dataSetId,
        CancellationToken cToken = default)
    {
        // The lookup runs outside the try block, so a database failure here is thrown to the
        // caller rather than wrapped in an error result.
        DataSet dataSet = await _db.DataSets
            .Include(dataSet => dataSet.DataSource)
            .FirstOrDefaultAsync(dataSet => dataSet.Id == dataSetId, cToken);

        if (dataSet == null)
        {
            // An unknown data set id yields a not-found result with a localized message and no
            // payload.
            return OperationResult.NotFound<PagedList<DataSourceViewModel>>(
                new DataSetNotFoundException(_dataSetLocalizer["DataSetNotFound"]!.ToString()), null);
        }

        try
        {
            // The data set's current source is passed as the exclusion, so the list holds only
            // other sources the set could be loaded into.
            return OperationResult
                .Success(await GetDataSourceAsync(
                    input,
                    dataSet.DataSourceId,
                    cToken));
        }
        catch (Exception e)
        {
            return OperationResult.Error<PagedList<DataSourceViewModel>>(e);
        }
    }


    /// <summary>
    /// Shared by the full listing and the modifiable-source listing; it throws instead of returning
    /// error results, and its callers wrap the outcome.
    /// </summary>
    private async Task<PagedList<DataSourceViewModel>> GetDataSourceAsync(DataSourcePageRequest input, int? excludedDataSourceId = null,
        CancellationToken cToken = default)
    {
        string userId = await _usersService.GetCurrentUserIdAsync(cToken);

        IQueryable<DataSource> dataSourceQuery = _db.DataSources
            .AsNoTracking();

        // A null, zero or negative id means no exclusion. For example, 0 lists all readable
        // sources, while 7 drops the source with id 7.
        if (excludedDataSourceId is not null && excludedDataSourceId > 0)
        {
            dataSourceQuery = dataSourceQuery.Where(w => w.Id != excludedDataSourceId);
        }

        // The access filter is added after the exclusion, so both become part of the one query
        // that is materialized below.
        dataSourceQuery = await _accessCheckerFacade.AddAccessFilterAsync<DataSource, int>(dataSourceQuery, AllowOperationType.Read, userId, cToken);

        // The list is materialized here; everything after this works on objects in memory.
        List<DataSource> dataSources = await dataSourceQuery.ToListAsync(cToken);

        // Returns one access string per source, keyed by source id, for the loaded list.
        Dictionary<int, string> dataSourcesModifiers = await _accessCheckerFacade.GetAccessOperationsStringWithIdAsync<DataSource, int>(dataSources, userId, cToken);

        // Owner names are fetched in one batch for all loaded sources and keyed by user id.
        Dictionary<string, string> ownerName = await _usersService
            .GetUserNamesByIdsDictionary(dataSources.Select(x => x.OwnerId), cToken);

         List<DataSourceViewModel> viewModels = _mapper.Map<List<DataSourceViewModel>>(dataSources);

        foreach (DataSourceViewModel dataSourceViewModel in viewModels)
        {
            if (dataSourceViewModel.OwnerId != null)
            {
                // A source whose owner id has no entry in the name dictionary gets a null owner
                // name.
                dataSourceViewModel.OwnerName = ownerName.GetValueOrDefault(dataSourceViewModel.OwnerId);
            }

            // The dictionary indexer expects an entry for every source id and throws
            // KeyNotFoundException if one is missing.
            dataSourceViewModel.AccessModifiers = new() { Self = dataSourcesModifiers[dataSourceViewModel.Id] };
        }

        // Search, ordering and filters run before paging, so page counts reflect the narrowed set
        // and not the raw list.
        return viewModels.AsQueryable()
            .ApplySearchFilter(input)
            .ApplyOrdering(input)
            .ApplyFilter(input)
            .ToPagedList(input);
    }

    /// <summary>
    /// Создание источника
    /// </summary>
    /// <param name="dataSourceParameters"> Заполненные параметры источника данных </param>
    /// <param name="user">ClaimsPrincipal with properties of the current user</param>
    /// <returns> Возвращает Id созданного источника данных</returns>
    public async Task<IOperationResult<int>> CreateDataSourceAsync(
        CreateOrChangeDataSourceViewModel dataSourceParameters,
        ClaimsPrincipal user)
    {
        // The entity is built before any check so the access checker can judge the candidate
        // source; Parameters starts empty for the handler's parameters.
        DataSource dataSource = new()
        {
            Name = dataSourceParameters.Name,
            Description = dataSourceParameters.Description,
            DataSourceType = (DataSourceType)dataSourceParameters.TypeId,
            Parameters = new()
        };

        // Each early rejection writes a failed audit record with id 0, because nothing has been
        // saved yet, and then returns.
        if (!await _accessCheckerFacade.CheckAsync<DataSource, int>(dataSource, AllowOperationType.Create))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Send,
                "dataSource",
                dataSourceParameters.Name,
                0,
                "Failed",
                "AccessDenied");

            return OperationResult.AccessDenied<int>(0);
        }

        // The category comes from the data handlers service; a type it does not know is rejected
        // before any handler is requested.
        if (!_dataHandlersService.TryGetDataSourceCategory(
                (DataSourceType)dataSourceParameters.TypeId,
                out DataSourceCategory dataSourceCategory))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Send,
                "dataSource",
                dataSourceParameters.Name,
                0,
                "Failed",
                "Unknown Data connection type");

            return OperationResult.Error<int>(new($"{_localizer["UnknownDataSourceType"]!}"));
        }

        // Names must be unique across all sources. The check is an exact equality query made
        // before the transaction opens.
        if (await _db.DataSources.AnyAsync(x => x.Name == dataSourceParameters.Name))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Send,
                "dataSource",
                dataSourceParameters.Name,
                0,
                "Failed",
                "Data connection with the same name already exists");

            return OperationResult.Error<int>(
                new($"{_localizer["DataSourceWithSameNameAlreadyExists"]!}")
            );
        }

        try
        {
            IDataSource dataSourceHandler =
                _dataHandlersService.GetDataSourceHandler((DataSourceType)dataSourceParameters.TypeId);

            // Parameter values are turned into strings; a duplicate key makes ToDictionary throw,
            // and the outer catch turns that into an error result.
            Dictionary<string, string> fieldParameters =
                dataSourceParameters.Params.ToArray().ToDictionary(k => k.Key, v => v.Value.ToString());

            // Only required parameters that are not encrypted are checked here; required encrypted
            // ones pass through unchecked.
            string[] requiredParameters = dataSourceHandler.GetDataSourceParameters()
                .Where(w => w.Required)
                .Where(w => !w.IsEncrypted)
                .Select(s => s.Name)
                .ToArray();
            // The second clause runs only when every key exists, so its indexer cannot miss. With
            // required {host, port}, the fields {host:"a"} fail the first clause, and {host:"a",
            // port:""} fail the second.
            if (!requiredParameters.All(a => fieldParameters.ContainsKey(a)) ||
                requiredParameters.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
            {
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Send,
                    "dataSource",
                    dataSourceParameters.Name,
                    0,
                    "Failed",
                    "Required fields are not specified");

                return OperationResult.Error<int>(
                    new($"{_localizer["RequiredFieldsAreNotSpecified"]!}")
                );
            }

            // The owner id is resolved from the principal's name, not from the current-user lookup
            // used elsewhere in the class.
            string? currentUserName = user.Identity?.Name;
            string currentUserId = await _usersService.GetUserIdByName(currentUserName);
            dataSource.Category = dataSourceCategory;
            dataSource.OwnerId = currentUserId;

            // The handler turns the raw field values into the parameter entities stored with the
            // source.
            foreach (DataSourceParameter parameter in dataSourceHandler.PrepareDataSourceDatabaseParameters(
                         fieldParameters))
            {
                dataSource.Parameters.Add(parameter);
            }

            // File-category sources also get the scheme parameters taken from the database
            // settings.
            if (dataSource.Category.IsFileSourceCategory())
            {
                dataSource.AddDatabaseSchemeParameters(_databaseSettings);
            }

            // The transaction covers the insert, the change notification and any data load, so a
            // failed load removes the new row as well.
            await using (IDbContextTransaction transaction = await _db.Database.BeginTransactionAsync())
            {
                _db.Add(dataSource);

                // Saving here assigns the generated Id, which the notification, the load and the
                // success audit all need.
                await _db.SaveChangesAsync();
                // The notification runs inside the transaction, after the row exists but before
                // commit.
                await _resourceMediator.Notify(dataSource, ChangeType.Create);

                //происходит попытка загрузить данные из источника или создать пустую таблицу для источника
                if (dataSourceCategory == DataSourceCategory.OneFile
                    || dataSource.Category == DataSourceCategory.Folder)
                {
                    // Both checks test the same value, since the source's category was set from
                    // the resolved category above; only one-file and folder sources load data at
                    // creation.
                    try
                    {
                        await _dataHandlersService.GetDefaultStorableHandler().LoadDataIntoTempTableAsync(
                            dataSource, false);
                    }
                    catch (DatabaseNotExistException)
                    {
                        // Each known load failure rolls back and returns its own localized
                        // message. These paths write no audit record.
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new($"{_localizer["DatabaseNotExist"]}"));
                    }
                    catch (FileNotFoundException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new($"{_localizer["FileNotFound"]}"));
                    }
                    catch (DirectoryNotFoundException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new($"{_localizer["DirectoryNotFound"]}"));
                    }
                    catch (FileHasNoRecordsException)
                    {
                        await transaction.RollbackAsync();
                        return OperationResult.Error<int>(
                            new($"{_localizer["FileHasNoRecords"]}"));
                    }
                    catch (Exception e)
                    {
                        // An unexpected load error is logged, and its message is appended to the
                        // localized text sent back to the caller.
                        await transaction.RollbackAsync();
                        _logger.LogError(e, "An error occured while loading data into data warehouse");
                        return OperationResult.Error<int>(
                            new($"{_localizer["DataLoadErrorOccured"]}: {e.Message}"));
                    }
                }

                // Commit is reached only when no load was needed or the load succeeded.
                await transaction.CommitAsync();
            }

            // The success audit runs after commit and records the id generated by the database.
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Send,
                "dataSource",
                dataSource.Name,
                dataSource.Id,
                "Success",
                "Data connection was created");

            return OperationResult.Success(dataSource.Id);
        }
        catch (Exception e)
        {
            // Covers failures in handler lookup, parameter preparation, saving or commit that are
            // not caught above.
            _logger.LogError(e, "An error occured while creating source");
            return OperationResult.Error<int>(e);
        }
    }

    /// <summary>
    /// Метод получения источников(источники данных и наборы данных) для выбора в качестве цели при работе с наборами данных
    /// </summary>
    /// <param name="request">Объект с параметрами запроса</param>
    /// <param name="cToken">Токен</param>
    /// <returns>Список доступных для записи наборов данных и источников данных</returns>
    public async Task<PagedList<SourceableViewModel>> GetSourceablesAsync(
        SourceablePageRequest request,
        CancellationToken cToken = default)
    {
        // Merges writable targets from two kinds of resource, data sources and data sets, into one
        // pageable list.
        IQueryable<DataSource> dataSourceQueryable = _db.DataSources;
        // Semantic models and direct data sets are dropped, leaving only stored data sets as
        // targets.
        IQueryable<DataSet> dataSetsQueryable = _db.DataSets
            .Where(ds => ds.Type != DataSetType.SemanticModel);

        string userId = await _usersService.GetCurrentUserIdAsync(cToken);

        dataSetsQueryable = dataSetsQueryable.Where(ds => ds.IsDirect == false);
        
        if (request.ModelRestrictions != null)
        {
            // Only a non-DWH restriction with a source id narrows the list. For example, with
            // source id 5 just that source remains, and the always-false predicate empties the
            // data sets while keeping a query that can still be concatenated.
            if (request.ModelRestrictions.IsDwh == false)
            {
                if (request.ModelRestrictions.DataSourceId.HasValue)
                {
                    dataSourceQueryable = dataSourceQueryable.Where(ds => ds.Id == request.ModelRestrictions.DataSourceId);
                    dataSetsQueryable = dataSetsQueryable.Where(ds => false);
                }
            }
        }

        // Access here goes through the resource service by resource type, not through the access
        // checker facade used by the other listings.
        IQueryable<DataSource> sources =
            await _resourceService.GetAccessibleResources<DataSource>(userId, ResourceType.DataSource, dataSourceQueryable, ZaldeTecOperations.Read, cToken);
        IQueryable<DataSet> dataSets =
            await _resourceService.GetAccessibleResources<DataSet>(userId, ResourceType.DataSet, dataSetsQueryable, ZaldeTecOperations.Read, cToken);

        // Both queries are projected to the same view model so they can be concatenated and paged
        // as one query.
        IQueryable<SourceableViewModel> dataSourceSourceables =
            sources.ProjectTo<SourceableViewModel>(_mapper.ConfigurationProvider);
        IQueryable<SourceableViewModel> dataSetSourceables =
            dataSets.ProjectTo<SourceableViewModel>(_mapper.ConfigurationProvider);

        // Filtering and the default newest-first order come before the request's own ordering, and
        // paging runs last and asynchronously.
        return await dataSetSourceables
            .Concat(dataSourceSourceables)
            .AttachOwnerNames(_usersService.GetAllUsers)
            .ApplyFilter(request)
            .OrderByDescending(x => x.DateCreated)
            .ApplyOrdering(request)
            .ApplyRelevation(request)
            .ToPagedListAsync(request, cToken);
    }

    /// <summary>
    /// Получение коннектора до dwh
    /// </summary>
    public Task<DataSource> GetDwhAsync(CancellationToken cToken = default)
    {
        // SingleAsync throws unless exactly one read-write DWH source exists; its parameters are
        // loaded with it.
        return _db.DataSources
            .Include(s => s.Parameters)
            .SingleAsync(s => s.Category == DataSourceCategory.Dwh && s.AccessDataType == AccessDataType.ReadAndWrite,
                cToken);
    }

    /// <summary>
    /// Метод получения списка доступных типов источников данных для создания.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<DataSourceTypeViewModel>>> GetDataSourceTypesByAccessAsync()
    {
        try
        {
            // Starts from the full set of known source types returned by the helper.
            List<DataSourceTypeViewModel> dataSourceTypes = DataHandlerHelper.GetDataSourceTypes();

            // Unsaved entities are built only so the create-access filter can be run on each type
            // and its category.
            DataSource[] dataSources = dataSourceTypes.Select(s => new DataSource
            {
                DataSourceType = s.Type,
                Category = s.DataSourceCategory
            }).ToArray();

            string currentUserId = await _usersService.GetCurrentUserIdAsync();
            // The filter runs in memory on the array, keeping only types the current user may
            // create.
            IEnumerable<DataSource> dataSourcesWithAccess = await _accessCheckerFacade.AddAccessFilterAsync<DataSource, int>(dataSources, AllowOperationType.Create, currentUserId);

            // Results are sorted by the category's display order, then by type within a category.
            return OperationResult.Success(
                dataSourcesWithAccess.Select(s => new DataSourceTypeViewModel
                    {
                        Type = s.DataSourceType,
                        DataSourceCategory = s.Category
                    })
                    .OrderBy(x => x.DataSourceCategory.GetOrder())
                    .ThenBy(x => x.Type));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка при получении списка типов источников данных");
            return OperationResult.Error<IEnumerable<DataSourceTypeViewModel>>(e);
        }
    }
    
    /// <summary>
    /// Получение зависимых/зависимых от источника данных сущностей
    /// </summary>
    public async Task<IOperationResult<AdminDataSourceRelatedDto>> GetAdminDataSourceRelatedAsync(int dataSourceId)
    {
        // Zero or negative ids are rejected before any query, as an error result wrapping
        // ArgumentNullException.
        if (dataSourceId <= 0)
        {
            return OperationResult.Error<AdminDataSourceRelatedDto>(new ArgumentNullException(nameof(dataSourceId)));
        }

        // The projection is built before the Id filter, so the filter works on the DTO's Id and
        // still becomes part of the query.
        AdminDataSourceRelatedDto? adminDataSource = await _db.DataSources
            .AsNoTracking()
            .ProjectTo<AdminDataSourceRelatedDto>(_mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(f => f.Id == dataSourceId);

        if (adminDataSource == null)
        {
            return OperationResult.NotFound<AdminDataSourceRelatedDto>(null);
        }

        // The owner name stays null when no user matches the owner id.
        ZaldeTecUser? ownerInfo = await _usersService.GetUserByIdAsync(adminDataSource.OwnerId);

        adminDataSource.OwnerName = ownerInfo?.UserName;
        
        // Connected resources and connected rules are fetched one after the other for the same
        // source id.
        adminDataSource.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(dataSourceId,
            ResourceType.DataSource);

        adminDataSource.ConnectedRules =
            await _relatedEntitiesService.GetConnectedRulesAsync(dataSourceId, ResourceType.DataSource);

        return OperationResult.Success(adminDataSource);
    }

    /// <summary>
    /// Получение пути директории из которой подгружаются данные папкочника
    /// </summary>
    public async Task<IOperationResult<FolderPathWrapper>> GetFolderPathAsync(int dataSourceId, CancellationToken cToken = default)
    {
        // Parameters are included because the folder path is stored as a parameter of the source.
        DataSource? dataSource = await _db.DataSources
            .AsNoTracking()
            .Include(dataSource => dataSource.Parameters)
            .FirstOrDefaultAsync(dataSource => dataSource.Id == dataSourceId, cToken);
        // A source that exists but is not a folder type is reported as not found, the same as a
        // missing one.
        if (dataSource is null || dataSource.DataSourceType != DataSourceType.Folder)
        {
            return OperationResult
                .NotFound<FolderPathWrapper>(new DataSourceNotFoundException($"{_localizer["FolderDataSourceIsNotFound"]!}"), null);
        }
        // The path is the value of the first parameter named "file_name".
        return OperationResult
            .Success(
                new FolderPathWrapper(
                dataSource.Parameters.Where(p => p.Name == "file_name").FirstOrDefault()!.Value
            ));
    }
}
