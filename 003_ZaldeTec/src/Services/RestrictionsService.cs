using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Core.DTOs.Application;
using ZaldeTec.Core.DTOs.Restrictions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Repositories.Implementation.Restrictions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Restrictions;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using AutoMapper;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services;

/// <summary>
/// Provides functionality for managing restrictions.
/// </summary>
public sealed class RestrictionsService : ZaldeTec.Services.Interfaces.IRestrictionsService
{
    /// <summary>
    /// Represents the database context used by the ZALDETEC system.
    /// </summary>
    private readonly ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext _db;

    /// <summary>
    /// Provides string localization for the restrictions API.
    /// </summary>
    private readonly IStringLocalizer<RestrictionsApiController> _localizer;

    /// <summary>
    /// Service for managing users.
    /// </summary>
    private readonly IUsersService _usersService;

    /// <summary>
    /// Service for managing access relationships between administrative entities.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;

    /// <summary>
    /// A builder class used to construct and manipulate filter expressions for ETL fields.
    /// </summary>
    private readonly FilterBuilder _filterBuilder = new();

    /// <summary>
    /// Provides mapping functionality between object types using AutoMapper.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Logger for tracing application events.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    /// <summary>
    /// Provides access to application-related database operations.
    /// </summary>
    private readonly IApplicationRepository _appRepo;

    /// <summary>
    /// Service for managing access control operations.
    /// </summary>
    private readonly IAccessCheckerFacade _accessCheckerFacade;

    /// <summary>
    /// Repository for managing restriction-related database operations.
    /// </summary>
    private readonly IRestrictionRepository _restrictionRepository;

    /// <summary>
    /// Container for holding application-related data.
    /// </summary>
    private readonly IApplicationDataContainer _applicationDataContainer;

    /// <summary>
    /// Request-scoped cache of user restrictions matching the current user and application.
    /// </summary>
    private MatchedRestrictionsSnapshot? _matchedRestrictionsSnapshot;

    /// <summary>
    /// Request-scoped cache of field ids that should be excluded for the current user and dataset.
    /// </summary>
    private readonly Dictionary<OmitFieldsIdsSnapshotKey, List<int>> _omitFieldsIdsSnapshot = new();

    /// <summary>
    /// Initializes a new instance of the RestrictionsService class.
    /// </summary>
    /// <param name="db">Database context for accessing the application's data.</param>
    /// <param name="localizer">String localizer for restrictions API.</param>
    /// <param name="usersService">Service for managing users.</param>
    /// <param name="accessService">Access service for managing permissions.</param>
    /// <param name="mapper">AutoMapper instance for object mapping.</param>
    /// <param name="traceEventsLogger">Logger for tracking trace events.</param>
    /// <param name="appRepo">Repository for managing application data.</param>
    /// <param name="accessCheckerFacade">Facade for access control checks.</param>
    /// <param name="restrictionRepository">Repository for managing restrictions.</param>
    /// <param name="applicationDataContainer">Container for application data.</param>
    public RestrictionsService(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<RestrictionsApiController> localizer,
        IUsersService usersService,
        IAdminAccessRelationshipsService accessService,
        IMapper mapper,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        IApplicationRepository appRepo,
        IAccessCheckerFacade accessCheckerFacade,
        IRestrictionRepository restrictionRepository,
        IApplicationDataContainer applicationDataContainer
    )
    {
        _db = db;
        _localizer = localizer;
        _usersService = usersService;
        _accessService = accessService;
        _mapper = mapper;
        _traceEventsLogger = traceEventsLogger;
        _appRepo = appRepo;
        _accessCheckerFacade = accessCheckerFacade;
        _restrictionRepository = restrictionRepository;
        _applicationDataContainer = applicationDataContainer;
    }

    /// <summary>
    /// Ensures that an application with the specified ID exists in the database.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application to check.</param>
    /// <param name="cToken">A cancellation token to cancel the operation.</param>
    /// <exception cref="EntityException">Thrown when the application with the given ID does not exist.</exception>
    private async Task ApplicationExistsAsync(int applicationId, CancellationToken cToken = default)
    {
        bool exists = await _db.Applications.AnyAsync(x => x.Id == applicationId, cToken);
        if (exists == false)
        {
            throw new EntityException(_localizer["ApplicationNotFound"]);
        }
    }

    /// <summary>
    /// Asynchronously creates a new restriction in the database.
    /// </summary>
    /// <param name="entity">
    /// The restriction entity to be created.
    /// </param>
    /// <param name="cToken">
    /// An optional cancellation token to cancel the operation asynchronously.
    /// </param>
    /// <returns>
    /// A task representing the asynchronous operation.
    /// </returns>
    public async Task CreateAsync(RestrictionRepositoryModel entity, CancellationToken cToken = default)
    {
        // The first user filter has no filter before it, so its Join is cleared before validation
        // and storage.
        var firstFilter = entity.UserFilter?.FirstOrDefault();
        if (firstFilter != null)
        {
            firstFilter.Join = null;
        }
        // Validation runs before the database check, so an invalid restriction is rejected without
        // a query.
        CheckRestrictionIsValid(entity);
        await ApplicationExistsAsync(entity.ApplicationId, cToken);
        var result = await _restrictionRepository.CreateAsync(entity, cToken);
        // The stored id is copied back onto the caller's model.
        entity.Id = result.Id;
    }

    /// <summary>
    /// Validates the restriction entity to ensure that all required fields are filled and that
    /// the filters are correctly configured. Throws an exception if any validation fails.
    /// </summary>
    /// <param name="entity">The restriction repository model to validate.</param>
    /// <exception cref="EntityException">Thrown when the user filter is not filled or when a filter is invalid.</exception>
    private void CheckRestrictionIsValid(RestrictionRepositoryModel entity)
    {
        // A restriction with no user filter is rejected. Matching skips restrictions whose user
        // filter is empty, so such a restriction would match nobody.
        if (entity.UserFilter.IsNullOrEmpty())
        {
            throw new EntityException(_localizer["UserFilterIsNotFilled"]);
        }

        // Only the RLS filters are checked for Or joins. User and omit filters are not checked
        // here.
        CheckFilters(entity.RlsFilter, string.Format(_localizer["RestrictionFilterOrInvalid"], "RLS"));
    }

    /// <summary>
    /// Asynchronously retrieves a restriction by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the restriction to retrieve.</param>
    /// <param name="cToken">An optional cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the retrieved restriction data.</returns>
    public Task<RestrictionRepositoryModel> GetAsync(int id, CancellationToken cToken = default)
    {
        return _restrictionRepository.GetByIdAsync(id, cToken);
    }

    /// <summary>
    /// Asynchronously updates a restriction entity in the database.
    /// </summary>
    /// <param name="entity">The restriction entity to be updated.</param>
    /// <param name="cToken">The cancellation token for the asynchronous operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task UpdateAsync(RestrictionRepositoryModel entity, CancellationToken cToken = default)
    {
        var firstFilter = entity.UserFilter?.FirstOrDefault();
        if (firstFilter != null)
        {
            firstFilter.Join = null;
        }
        CheckRestrictionIsValid(entity);
        await ApplicationExistsAsync(entity.ApplicationId, cToken);
        var result = await _restrictionRepository.UpdateAsync(entity.Id, entity, cToken);
        entity.Id = result.Id;
    }

    /// <summary>
    /// Updates a range of restriction entities in the repository.
    /// </summary>
    /// <param name="entities">The collection of restriction models to be updated.</param>
    /// <param name="cToken">The cancellation token to cancel the operation if needed.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public Task UpdateRangeAsync(IEnumerable<RestrictionRepositoryModel> entities, CancellationToken cToken = default)
    {
        return _restrictionRepository.UpdateRangeAsync(entities, cToken);
    }

    /// <summary>
    /// Asynchronously deletes a restriction specified by a model.
    /// </summary>
    /// <param name="entity">The restriction model containing the ID of the restriction to be deleted.</param>
    /// <param name="cToken">An optional cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task DeleteAsync(RestrictionRepositoryModel entity, CancellationToken cToken = default)
    {
        // Only the Id of the model is used for deletion.
        return _restrictionRepository.DeleteByIdAsync(entity.Id, cToken);
    }

    /// <summary>
    /// Retrieves a list of restriction repository models associated with the specified application ID.
    /// </summary>
    /// <param name="id">The unique identifier of the application whose restrictions are to be fetched.</param>
    /// <param name="cToken">A cancellation token to observe while waiting for the asynchronous operation to complete.</param>
    /// <returns>A task representing the asynchronous operation, containing a list of restriction repository models.</returns>
    public Task<List<RestrictionRepositoryModel>> GetRestrictionsByAppIdAsync(int id, CancellationToken cToken = default)
    {
        var restrictionsFilter = new RestrictionsRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>()
            {
                Equal = id
            }
        };
        // Disabled restrictions are included here, unlike in the enabled-only lookup.
        return _restrictionRepository.GetAllWhereAsync(restrictionsFilter, cToken);
    }

    /// <summary>
    /// Retrieves a list of restrictions that are currently enabled for a particular application ID and current user ID.
    /// </summary>
    /// <param name="appId">The ID of the application for which to retrieve enabled restrictions.</param>
    /// <param name="currenUserId">The ID of the current user for whom to check the restrictions.</param>
    /// <param name="cToken">An optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A read-only list of enabled restrictions for the specified application and user.</returns>
    public async Task<IReadOnlyList<RestrictionRepositoryModel>> GetAllEnabledRestrictionByAppIdAndUserIdAsync(int appId, string currenUserId, CancellationToken cToken = default)
    {
        // Restrictions that have neither RLS nor omit filters have no effect and are dropped
        // before any user lookup.
        var enabledRestrictionsForApp = (await GetAllEnabledRestrictionByAppIdAsync(appId, cToken)).Where(restriction =>
            !restriction.RlsFilter.IsNullOrEmpty() || !restriction.OmitFilter.IsNullOrEmpty()).ToArray();
        var enabledRestrictions = new List<RestrictionRepositoryModel>();
        foreach (var restriction in enabledRestrictionsForApp)
        {
            // The users service is called once for each remaining restriction.
            var userIdsSelectedInRestriction = await _usersService.GetUserIds(restriction.UserFilter, cToken);
            if (userIdsSelectedInRestriction.Contains(currenUserId))
            {
                enabledRestrictions.Add(restriction);
            }
        }
        return enabledRestrictions;
    }

    /// <summary>
    /// Returns an IQueryable collection of Restriction entities that are ordered by name and include related
    /// Application and Directory entities.
    /// </summary>
    /// <returns>An IQueryable collection of Restriction entities.</returns>
    private IQueryable<Restriction> GetAllRestrictionsQuery()
    {
        // Restrictions come ordered by name, with their application and its directory loaded.
        return _db.Restrictions.OrderBy(o => o.Name)
            .Include(x => x.Application)
            .ThenInclude(x => x.Directory);
    }

    /// <summary>
    /// Asynchronously retrieves all restrictions that are accessible to the current user.
    /// </summary>
    /// <param name="cToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a queryable
    /// collection of <see cref="Restriction"/> objects that are accessible to the user.</returns>
    /// <remarks>
    /// This method first checks if the current user has general restriction reading rights.
    /// If true, it returns all restrictions. Otherwise, it filters restrictions based on the user's
    /// accessible applications.
    /// </remarks>
    public async Task<IQueryable<Restriction>> GetAllAccessibleAsync(CancellationToken cToken = default)
    {
        var allRestrictions = GetAllRestrictionsQuery();

        // Users with the page-level Read right get every restriction, without the per-application
        // narrowing below.
        var userHasReadingRestrictionsRights = await _accessService.IsMethodAccessible(AdminPageType.RlsOmit, AllowOperationType.Read, null, cToken);
        if (userHasReadingRestrictionsRights == true)
        {
            return allRestrictions;
        }

        string userId = await _usersService.GetCurrentUserIdAsync(cToken);
        // Collecting the application ids used by restrictions limits the accessible-application
        // query to those ids.
        var applicationsIds = await allRestrictions.Select(x => x.Application.Id).Distinct().ToListAsync(cToken);
        // An application counts only if the user can edit it and it sits in the user's own
        // unlocked personal directory. Both conditions must hold.
        var accessibleApplicationsIds = await (await _accessCheckerFacade.GetAccessibleResourcesAsync<Application, int>(AllowOperationType.Update, cToken))
            .Where(app => applicationsIds.Contains(app.Id))
            .Where(app => app.Directory.DirectoryType == DirectoryType.Personal && app.Directory.OwnerId == userId && app.Directory.Locked == false)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken: cToken);

        // 1.2 Выбираем только те дашборды, к которым есть доступ
        allRestrictions = allRestrictions.Where(x => accessibleApplicationsIds.Contains(x.ApplicationId));

        return allRestrictions;
    }

    /// <summary>
    /// Determines if the user has omits on the specified fields.
    /// </summary>
    /// <param name="fields">The fields to check for omits.</param>
    /// <param name="applicationId">The ID of the application.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>True if the user has omits on the fields, otherwise false.</returns>
    public async Task<bool> UserHasOmitsOnFieldsAsync(IEnumerable<DataSetFieldDTO> fields, Guid applicationId, CancellationToken cancellationToken = default)
    {
        var matchedRestrictionsSnapshot = await GetMatchedRestrictionsSnapshotAsync(applicationId, cancellationToken);
        var currentRestrictions = matchedRestrictionsSnapshot.Restrictions;
        // With no matched restrictions, the fields are not enumerated.
        if (currentRestrictions.Count == 0)
        {
            return false;
        }

        var fieldsArray = fields.ToArray();

        foreach (var restriction in currentRestrictions)
        {
            // A restriction without omit filters cannot hide any field.
            if (restriction.OmitFilter == null || !restriction.OmitFilter.Any()) continue;

            // The filters are deep-copied because the loop below rewrites their Join, and the
            // originals belong to the matched snapshot that later calls reuse for this user and
            // application.
            var supportOmitFilter = restriction.OmitFilter.Select(filter => filter.DeepCopy()).ToList();

            foreach (var filter in supportOmitFilter)
            {
                // Only a missing join is turned into Or, so the restriction's omit filters are
                // combined with Or; an explicit And stays as it is.
                if (filter.Properties.Join == null)
                {
                    filter.Properties.Join = JoinType.OR;
                }
            }

            // The expression is compiled separately for each restriction, and the first
            // restriction that matches any field ends the search.
            var filterExpression = _filterBuilder.GetExpression<DataSetFieldDTO>(supportOmitFilter).Compile();

            if (fieldsArray.Any(filterExpression))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Asynchronously checks whether the specified application is accessible to the current user.
    /// </summary>
    /// <param name="applicationId">The ID of the application to check.</param>
    /// <param name="operationType">The type of operation to check access for.</param>
    /// <param name="cToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task that returns true if the application is accessible to the user, false otherwise.</returns>
    public async Task<bool> IsApplicationAccessibleAsync(int applicationId, AllowOperationType operationType, CancellationToken cToken = default)
    {
        string userId = await _usersService.GetCurrentUserIdAsync(cToken);
        // The page-level right is checked for the requested operationType, not only for Read.
        // Holding it skips the per-application check.
        var userHasRestrictionsReadingRights = await _accessService.IsMethodAccessible(AdminPageType.RlsOmit, operationType, null, cToken);
        if (userHasRestrictionsReadingRights)
        {
            return true;
        }
        return await IsApplicationAccessibleAsync(applicationId, userId, cToken);
    }

    /// <summary>
    /// Determines if the specified restriction update or delete operation is accessible to the current user.
    /// </summary>
    /// <param name="entity">The restriction repository model representing the restriction to be updated or deleted.</param>
    /// <param name="operationType">The type of operation to check access for.</param>
    /// <param name="cToken">An optional cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>
    /// A task that returns <c>true</c> if the operation is accessible to the current user; otherwise, <c>false</c>.
    /// </returns>
    public async Task<bool> IsRestrictionUpdateOrDeleteAccessibleAsync(RestrictionRepositoryModel entity, AllowOperationType operationType, CancellationToken cToken = default)
    {
        string userId = await _usersService.GetCurrentUserIdAsync(cToken);
        // The page-level right is checked for the requested operationType. Holding it skips the
        // check against the restriction's application.
        var userHasRestrictionsReadingRights = await _accessService.IsMethodAccessible(AdminPageType.RlsOmit, operationType, null, cToken);
        if (userHasRestrictionsReadingRights)
        {
            return true;
        }
        return await IsApplicationAccessibleAsync(entity.ApplicationId, userId, cToken);
    }

    /// <summary>
    /// Determines whether an application with the specified ID is accessible to a specified user.
    /// </summary>
    /// <param name="appId">The ID of the application.</param>
    /// <param name="userId">The ID of the user.</param>
    /// <param name="cToken">The cancellation token.</param>
    /// <returns>True if the application is accessible to the specified user; otherwise, false.</returns>
    private async Task<bool> IsApplicationAccessibleAsync(int appId, string userId, CancellationToken cToken = default)
    {
        IDirectoryInfoForCheckPersonal directoryInfo;
        // Once the container is initialized for this appId, its Directory is taken as non-null,
        // and no repository load is needed.
        if (_applicationDataContainer.CheckInitialization(appId))
        {
            directoryInfo = _applicationDataContainer.Directory!;
        }
        else
        {
            var getAppResult = await _appRepo.GetByIdAsync(appId, cToken);
            
            // Any status other than Success is reported as the application not being found.
            if (getAppResult.Status != StatusOperation.Success)
            {
                throw new EntityException(_localizer["ApplicationNotFound"]);
            }

            directoryInfo = getAppResult.Result.Directory;
        }

        // Edit access to the application is enough by itself. The personal directory check runs
        // only when that fails.
        if (await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(appId, AllowOperationType.Update, cToken))
        {
            return true;
        }
        
        //2. Проверяем, что дашборд есть в моей личной папке
        if (await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonalAsync(directoryInfo, cToken) == false)
        {
            return false;
        }
        
        // This is reached only when the directory is accessible to the user as a personal
        // directory.
        return true;
    }

    /// <summary>
    /// Retrieves the Row-Level Security (RLS) filters for the current user within a specified application asynchronously.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application for which to retrieve RLS filters.</param>
    /// <param name="cToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task result that contains a list of <see cref="DataFilterGroup"/> objects representing the RLS filters.</returns>
    public async Task<List<DataFilterGroup>> GetApplicationRlsForCurrentUserAsync(Guid applicationId, CancellationToken cToken = default)
    {
        using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Receiving RLS filters groups", $"App id is '{applicationId}'");

        var currentRestrictions = (await GetMatchedRestrictionsSnapshotAsync(applicationId, cToken)).Restrictions;

        var dataFilterGroups = new List<DataFilterGroup>();
        foreach (var restriction in currentRestrictions)
        {
            // Restrictions that have only omit filters add no RLS group.
            if (restriction.RlsFilter == null || !restriction.RlsFilter.Any()) continue;

            // The count is read before Add, so the first group is passed 0 and each later group
            // its zero-based position (0, 1, 2 for three groups). The filters are deep-copied so
            // changes made by callers never reach the cached snapshot.
            dataFilterGroups.Add(new DataFilterGroup()
            {
                DataFilters = restriction.RlsFilter.Select(filter => filter.DeepCopy()).ToList(),
                JoinType = JoinTypeHelper.FromFiltersCountOr(dataFilterGroups.Count)
            });
        }

        return dataFilterGroups;
    }

    /// <summary>
    /// Retrieves a list of all enabled restrictions for a specific application asynchronously.
    /// </summary>
    /// <param name="applicationId">The unique identifier of the application.</param>
    /// <param name="cToken">A cancellation token to cancel the operation.</param>
    /// <returns>
    /// A task representing the asynchronous operation. The task result contains a list of
    /// <see cref="RestrictionRepositoryModel"/> enabled for the specified application.
    /// </returns>
    private Task<List<RestrictionRepositoryModel>> GetAllEnabledRestrictionByAppIdAsync(int applicationId, CancellationToken cToken = default)
    {
        // Only enabled restrictions of the application are returned.
        var restrictionsFilter = new RestrictionsRepositoryFilter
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
        return _restrictionRepository.GetAllWhereAsync(restrictionsFilter, cToken);
    }

    /// <summary>
    /// Asynchronously retrieves a list of identifiers for omit fields based on the specified dataset id and application id.
    /// This method evaluates a set of restrictions and filters the results accordingly.
    /// </summary>
    /// <param name="datasetId">The unique identifier of the dataset for which omit fields are to be retrieved.</param>
    /// <param name="applicationId">The unique identifier of the application associated with the dataset.</param>
    /// <param name="cToken">A cancellation token to cancel the operation, if necessary.</param>
    /// <returns>
    /// A task that represents the asynchronous operation. The task result contains a list of integers, where each integer 
    /// represents the identifier of an omit field that should be included in the result.
    /// </returns>
    public async Task<List<int>> GetOmitFieldsIdsAsync(int datasetId, Guid applicationId, CancellationToken cToken = default)
    {
        var matchedRestrictionsSnapshot = await GetMatchedRestrictionsSnapshotAsync(applicationId, cToken);
        // The user id comes from the snapshot, so the cache key is application, user and dataset
        // together. The same dataset is resolved separately for each user.
        var snapshotKey = new OmitFieldsIdsSnapshotKey(
            applicationId,
            matchedRestrictionsSnapshot.CurrentUserId,
            datasetId);

        if (_omitFieldsIdsSnapshot.TryGetValue(snapshotKey, out var cachedOmitFieldIds))
        {
            // A copy is returned so that a caller changing the list cannot alter the cached entry.
            return cachedOmitFieldIds.ToList();
        }

        var result = new List<int>();
        var currentRestrictions = matchedRestrictionsSnapshot.Restrictions
            .Where(x => x.OmitFilter != null && x.OmitFilter.Any())
            .ToArray();
        if (currentRestrictions.Length == 0)
        {
            // Empty results are cached too, so a user without omit restrictions causes no dataset
            // query on later calls.
            return CacheAndCopyOmitFieldIds(snapshotKey, result);
        }

        // The dataset and its fields are read without tracking, because they are only filtered
        // here.
        var dataSet = await _db.DataSets
            .AsNoTracking()
            .Include(x => x.Fields)
            .FirstOrDefaultAsync(x => x.Id == datasetId, cToken);
        if (dataSet is null)
        {
            // A dataset id that is not found is cached as having no omitted fields for the rest of
            // the scope.
            return CacheAndCopyOmitFieldIds(snapshotKey, result);
        }

        foreach (var restriction in currentRestrictions)
        {
            // AutoMapper builds new SecurityFilter objects, so overwriting Attribute below leaves
            // the snapshot's filter properties unchanged.
            var supportOmitFilter = _mapper.Map<IEnumerable<SecurityFilter>>(restriction.OmitFilter.Select(x => x.Properties)).ToList();
            foreach (var filter in supportOmitFilter)
            {
                // like and notlike filters are matched against the field Id, and every
                // other filter type against ColumnAlias. So a like filter lists field ids,
                // while any other filter names a column alias.
                filter.Attribute = filter.FilterType is FilterType.like or FilterType.notlike ? nameof(DataSetField.Id) : nameof(DataSetField.ColumnAlias);
            }
            var filterExpression = _filterBuilder.GetExpression<DataSetField>(supportOmitFilter).Compile();
            var filteringFields = dataSet.Fields
                .Where(filterExpression)
                .Select(x => x.Id);

            // The result is not de-duplicated. A field hidden by two restrictions appears twice.
            result.AddRange(filteringFields);
        }

        return CacheAndCopyOmitFieldIds(snapshotKey, result);
    }

    /// <summary>
    /// Receives the current user restrictions once and reuses the matched result set in other repository methods.
    /// </summary>
    /// <param name="applicationId">Application id used to resolve enabled restrictions.</param>
    /// <param name="cancellationToken">Cancellation token for async repository operations.</param>
    /// <returns>Cached snapshot of restrictions matched against the current user.</returns>
    private async Task<MatchedRestrictionsSnapshot> GetMatchedRestrictionsSnapshotAsync(Guid applicationId, CancellationToken cancellationToken = default)
    {
        using var restrictionsScope = _traceEventsLogger.DeriveTraceEventsLogScope("Matching restrictions for current user");

        // The user id is resolved on every call, even on a cache hit, because it is part of the
        // cache check.
        var currentUserId = await _usersService.GetCurrentUserIdAsync(cancellationToken);
        // Only one matched snapshot is kept. It is reused only for the same application external
        // id and user id, and a call for another application replaces it.
        if (_matchedRestrictionsSnapshot is not null
            && _matchedRestrictionsSnapshot.ApplicationExternalId == applicationId
            && _matchedRestrictionsSnapshot.CurrentUserId == currentUserId)
        {
            return _matchedRestrictionsSnapshot;
        }

        var allEnabledRestrictionsForApp = await GetRestrictionCandidatesAsync(applicationId, cancellationToken);
        var matchedRestrictions = new List<MatchedRestriction>();

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Evaluating restriction candidates", $"Candidates count: {allEnabledRestrictionsForApp.Count}"))
        {
            foreach (var restriction in allEnabledRestrictionsForApp)
            {
                // An empty user filter matches no one, so the users service call is skipped.
                if (restriction.UserFilter.Count == 0)
                {
                    continue;
                }

                var userIdsSelectedInRestriction = await _usersService.GetUserIds(restriction.UserFilter, cancellationToken);
                if (userIdsSelectedInRestriction.Contains(currentUserId))
                {
                    // Only the RLS and omit filters are kept. User filters are not needed after
                    // matching.
                    matchedRestrictions.Add(new MatchedRestriction(restriction.RlsFilter, restriction.OmitFilter));
                }
            }
        }

        // This overwrites any snapshot kept for another application or user.
        _matchedRestrictionsSnapshot = new MatchedRestrictionsSnapshot(applicationId, currentUserId, matchedRestrictions);
        return _matchedRestrictionsSnapshot;
    }

    /// <summary>
    /// Stores resolved omit fields ids and returns an isolated copy to callers.
    /// </summary>
    /// <param name="snapshotKey">Snapshot key for the current user, application and dataset scope.</param>
    /// <param name="omitFieldIds">Resolved field ids that should be excluded.</param>
    /// <returns>A copy of the resolved omit field ids.</returns>
    private List<int> CacheAndCopyOmitFieldIds(OmitFieldsIdsSnapshotKey snapshotKey, List<int> omitFieldIds)
    {
        // The cached list and the returned list are separate copies, so neither side can change
        // the other.
        _omitFieldsIdsSnapshot[snapshotKey] = omitFieldIds.ToList();
        return omitFieldIds.ToList();
    }

    /// <summary>
    /// Signature-only read projection of restrictions that may affect restriction matching for the current user.
    /// </summary>
    /// <param name="UserFilter">User source filters from a restriction.</param>
    /// <param name="RlsFilter">RLS filters from a restriction.</param>
    /// <param name="OmitFilter">Omit filters from a restriction.</param>
    private sealed record RestrictionCandidate(
        IReadOnlyList<SecurityFilter> UserFilter,
        IEnumerable<DataConfigItem>? RlsFilter,
        IEnumerable<DataConfigItem>? OmitFilter);

    /// <summary>
    /// Receives enabled restriction candidates usable for user matching.
    /// </summary>
    /// <param name="applicationId">Application id used when resolving a non-current application from the repository.</param>
    /// <param name="cancellationToken">Cancellation token for async repository operations.</param>
    /// <returns>List of restriction signatures that can be matched against the current user.</returns>
    private async Task<List<RestrictionCandidate>> GetRestrictionCandidatesAsync(Guid applicationId, CancellationToken cancellationToken)
    {
        using var scope = _traceEventsLogger.DeriveTraceEventsLogScope("Receiving restriction candidates");

        // The request's application container is used only when it holds the same application by
        // external id. Its restrictions are taken as they are; the IsEnabled filter is applied
        // only on the repository path below.
        if (_applicationDataContainer.Application is { } containerApplication
            && containerApplication.ExternalId == applicationId)
        {
            // A null user filter becomes an empty list, which matching later skips without calling
            // the users service.
            return _applicationDataContainer.Restrictions
                .Where(restriction => !restriction.RlsFilter.IsNullOrEmpty() || !restriction.OmitFilter.IsNullOrEmpty())
                .Select(restriction => new RestrictionCandidate(
                    restriction.UserFilter?.Select(ToSecurityFilter).ToList() ?? new List<SecurityFilter>(),
                    restriction.RlsFilter,
                    restriction.OmitFilter))
                .ToList();
        }

        // The external id is resolved to the internal id, because the repository filter is keyed
        // by the int ApplicationId.
        var application = await _appRepo.GetAppAsync(applicationId, cancellationToken);
        var restrictionFilter = new RestrictionsRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = application.Id
            },
            IsEnabled = new PropertyFilter<bool>
            {
                Equal = true
            }
        };

        var allEnabledRestrictionsForApp = await _restrictionRepository.GetAllWhereAsync(restrictionFilter, cancellationToken);

        return allEnabledRestrictionsForApp
            .Where(restriction => !restriction.RlsFilter.IsNullOrEmpty() || !restriction.OmitFilter.IsNullOrEmpty())
            .Select(restriction => new RestrictionCandidate(
                restriction.UserFilter?.Select(ToSecurityFilter).ToList() ?? new List<SecurityFilter>(),
                restriction.RlsFilter,
                restriction.OmitFilter))
            .ToList();
    }

    /// <summary>
    /// Creates a defensive copy of a security filter DTO so precomputed caches stay isolated.
    /// </summary>
    /// <param name="filter">Source security filter DTO.</param>
    /// <returns>A copy owned by the matched restrictions snapshot.</returns>
    private static SecurityFilter ToSecurityFilter(SecurityFilterDTO filter)
    {
        // Values is copied into a new list, so the snapshot never shares a list with the source
        // DTO. A null Values stays null.
        return new SecurityFilter
        {
            Attribute = filter.Attribute,
            FilterType = filter.FilterType,
            Values = filter.Values?.ToList(),
            Join = filter.Join
        };
    }

    /// <summary>
    /// Creates a defensive copy of an already materialized repository security filter.
    /// </summary>
    /// <param name="filter">Source security filter.</param>
    /// <returns>A copy owned by the matched restrictions snapshot.</returns>
    private static SecurityFilter ToSecurityFilter(SecurityFilter filter)
    {
        // Values is copied into a new list, so the snapshot never shares a list with the source
        // filter. A null Values stays null.
        return new SecurityFilter
        {
            Attribute = filter.Attribute,
            FilterType = filter.FilterType,
            Values = filter.Values?.ToList(),
            Join = filter.Join
        };
    }

    /// <summary>
    /// Removes model relationships related to fields that are located in omit filters.
    /// </summary>
    /// <param name="dataSetIds">
    /// Enumerable of datasets identifiers.
    /// </param>
    /// <param name="applicationId">
    /// Application identifier.
    /// </param>
    /// <param name="modelRelationshipDtos">
    /// List of model relationship dtos.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// A task with updated list of model relationship dtos.
    /// </returns>
    public async Task<List<ModelRelationshipDTO>> RemoveOmitFieldRelationshipsForUserAsync(IEnumerable<int> dataSetIds, int applicationId, List<ModelRelationshipDTO> modelRelationshipDtos, CancellationToken cToken = default)
    {
        // GetOmitFieldsIdsAsync is keyed by the application external id, so the int id is
        // converted once before the loop.
        var externalAppId = await _appRepo.GetAppExternalIdAsync(applicationId, cToken);
        foreach (var datasetId in dataSetIds)
        {
            var omitFieldIds = await GetOmitFieldsIdsAsync(datasetId, externalAppId, cToken);
            // A relationship is dropped when either of its fields is omitted. Each dataset narrows
            // the list left by the datasets before it.
            modelRelationshipDtos = modelRelationshipDtos
                .Where(rel => !(omitFieldIds.Contains(rel.LeftFieldId) || omitFieldIds.Contains(rel.RightFieldId)))
                .ToList();
        }
        return modelRelationshipDtos;
    }
    
    /// <summary>
    /// Determines if dataset exist at least one rls on equal on current user with dataset for app.
    /// </summary>
    /// <param name="datasetId">The identifier of the dataset.</param>
    /// <param name="applicationId">The application identifier.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>
    /// True if at least one rls on equal on current user with dataset for app; otherwise, false.
    /// </returns>
    public async Task<bool> ExistRLsOmitOnDataSetAsync(int datasetId, Guid applicationId, CancellationToken cancellationToken = default)
    {
        // список ид филдов по которым проходят фильтрации
        var currentRlsFilter = await GetApplicationRlsForCurrentUserAsync(applicationId, cancellationToken);
        // RLS filters are matched to dataset fields by their Properties.Id.
        var rlsFieldIdList = currentRlsFilter.SelectMany(s => s.DataFilters.Select(ds => ds.Properties.Id)).ToList();

        // список ид филдов на omit
        var omitFieldIds = await GetOmitFieldsIdsAsync(datasetId, applicationId, cancellationToken);

        var rlsExist = false;
        var omitExist = false;

        // The fields are read from the database while the loop runs. The first field found in
        // either list ends the loop, so the result is true when either list hits.
        var dataSetFields = _db.DataSetFields.Where(@set => @set.EtlTableId == datasetId);
        foreach (var datasetField in dataSetFields)
        {
            if (rlsFieldIdList.Contains(datasetField.Id))
            {
                rlsExist = true;
                break;
            }

            if (omitFieldIds.Contains(datasetField.Id))
            {
                omitExist = true;
                break;
            }
        }

        return rlsExist || omitExist;
    }

    /// <summary>
    /// Ensures that none of the filters is joined with the OR operator.
    /// </summary>
    /// <param name="filters">The filters to check.</param>
    /// <param name="message">The message of the exception thrown for invalid filters.</param>
    /// <exception cref="EntityException">Thrown when a filter is joined with the OR operator.</exception>
    internal static void CheckFilters(IEnumerable<DataConfigItem>? filters, string message)
    {
        // Null filters pass. Only a filter joined with Or fails, so None and And joins are
        // accepted.
        if (filters != null && filters.Any(filter => filter.Properties.Join == JoinType.OR))
        {
            throw new EntityException(message);
        }
    }
    
    /// <summary>
    /// Represents a snapshot of matched restrictions for the current user.
    /// </summary>
    /// <param name="ApplicationExternalId">External identifier of the relevant application.</param>
    /// <param name="CurrentUserId">External identifier of the current user.</param>
    /// <param name="Restrictions">Restrictions matched against the current user.</param>
    private sealed record MatchedRestrictionsSnapshot(
        Guid ApplicationExternalId,
        string CurrentUserId,
        IReadOnlyList<MatchedRestriction> Restrictions);

    /// <summary>
    /// Key for request-scoped caches of omit field ids.
    /// </summary>
    /// <param name="ApplicationExternalId">The application identifier used to resolve restrictions.</param>
    /// <param name="CurrentUserId">The current user identifier used to match restrictions.</param>
    /// <param name="DataSetId">The dataset identifier.</param>
    private sealed record OmitFieldsIdsSnapshotKey(
        Guid ApplicationExternalId,
        string CurrentUserId,
        int DataSetId);
    
    /// <summary>
    /// Represents a restriction that has matched the current user.
    /// </summary>
    /// <param name="RlsFilter">The filters used to apply row-level security for the current user.</param>
    /// <param name="OmitFilter">The filters whose affected source fields must be omitted.</param>
    private sealed record MatchedRestriction(
        IEnumerable<DataConfigItem>? RlsFilter,
        IEnumerable<DataConfigItem>? OmitFilter);
}
