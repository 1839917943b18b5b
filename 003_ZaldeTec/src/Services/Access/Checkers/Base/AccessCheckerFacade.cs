/*
 * Answers permission questions about database entities for one scope user: it filters queries,
 * checks single or many resources, lists the allowed operations and their string forms, and checks
 * personal directories. Most paths build a query from the context's entity set with includes from
 * the include service, then hand it to a checker that the factory creates for the scope user, and
 * that checker adds the operation filter. Create checks work differently: the resource has no row
 * yet, so its owner and related entities are filled in from the database before the checker
 * inspects the object in memory. WithUser and WithTrace return facades bound to another user or
 * wrapped in a trace decorator, reusing the same context, cache and settings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Interfaces;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using System.Linq.Expressions;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    public sealed class AccessCheckerFacade : IAccessCheckerFacade
    {
        private readonly IAccessCheckerFactory _accessCheckerFactory;
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
        private readonly IOptions<CurrentScopeUserInfoSettings> _currentScopeUserInfoSettings;
        private readonly IFusionCacheProvider _cacheProvider;
        private readonly IIncludeService _includeService;
        /// <summary>
        /// Can hold null, because the constructor parameter is optional; it is passed on unchanged
        /// to per-user scope infos, new facades and the trace decorator.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        public AccessCheckerFacade(IAccessCheckerFactory accessCheckerFactory, ZaldeTecDatabaseContext dbContext, ICachedCurrentScopeUserInfo currentScopeUserInfo, IOptions<CurrentScopeUserInfoSettings> currentScopeUserInfoSettings, IFusionCacheProvider cacheProvider, IIncludeService includeService, ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null)
        {
            _accessCheckerFactory = accessCheckerFactory;
            _dbContext = dbContext;
            _currentScopeUserInfo = currentScopeUserInfo;
            _currentScopeUserInfoSettings = currentScopeUserInfoSettings;
            _cacheProvider = cacheProvider;
            _includeService = includeService;
            _traceEventsLogger = traceEventsLogger;
        }

        /// <summary>
        /// Includes are added to the caller's query before the checker applies its filter for the
        /// operation; the query comes back as the checker returns it.
        /// </summary>
        public async Task<IQueryable<T>> AddAccessFilterAsync<T, TId>(IQueryable<T> resourcesQuery, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            return await accessChecker.AddFilterByOperationAsync(AddNecessaryIncludes(resourcesQuery), accessOperation, cToken);
        }

        public Task<IQueryable<Modifiers<T>>> WithModifiers<T, TId>(IQueryable<T> resourcesQuery, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            return accessChecker.WithModifiersAsync(AddNecessaryIncludes(resourcesQuery));
        }

        /// <summary>
        /// For operations other than Create, only the ids of the given objects are used: the
        /// entities are read again from the database with includes, so the result holds database
        /// instances, not the caller's objects. For example, ids 1, 2 and 3, where 3 has no row and
        /// only 1 passes the filter, yield only entity 1.
        /// </summary>
        public async Task<IEnumerable<T>> AddAccessFilterAsync<T, TId>(IEnumerable<T> resources, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            // New resources have no rows to re-read, so Create is checked on the caller's objects
            // instead.
            if (accessOperation == AllowOperationType.Create)
            {
                return await AddAccessFilterForCreatingAsync<T, TId>(resources, cToken);
            }

            // This projection is lazy; EF Core turns the Contains over this local sequence into a
            // membership test when the query runs.
            var resourcesIds = resources.Select(r => r.Id);

            var query = DbSetWithIncludes<T>().Where(x => resourcesIds.Contains(x.Id));

            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            // AsEnumerable keeps the query deferred, so it executes only when the caller
            // enumerates the result.
            return (await accessChecker.AddFilterByOperationAsync(query, accessOperation, cToken)).AsEnumerable();
        }

        /// <summary>
        /// Mutates each resource by filling in its owner and related entities, then filters the
        /// objects in memory through AsQueryable, so the checker's filter runs as LINQ to Objects.
        /// A resource of a type not handled by AddNecessaryForCreateIncludesAsync throws
        /// NotImplementedException.
        /// </summary>
        private async Task<IEnumerable<T>> AddAccessFilterForCreatingAsync<T, TId>(IEnumerable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            foreach (var resource in resources)
            {
                await AddNecessaryForCreateIncludesAsync(resource);
            }
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            return (await accessChecker.AddFilterByOperationAsync(resources.AsQueryable(), AllowOperationType.Create, cToken)).AsEnumerable();
        }

        public Task<bool> CheckAllAccessResourcesAsync<T, TId>(IEnumerable<T> resources, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            // Reduces the resources to their ids and delegates to the id-based overload, so the
            // stored rows are checked rather than the in-memory objects.
            return CheckAllAccessResourcesAsync<T, TId>(resources.Select(r => r.Id), accessOperation, cToken);
        }

        /// <summary>
        /// Returns true when every distinct id exists and passes the operation filter. Ids [5, 5,
        /// 7] give an expected count of 2; if both rows pass, 2 rows come back and the result is
        /// true, while a missing or denied 7 gives 1 and false. An empty id sequence gives 0
        /// against 0, which is true.
        /// </summary>
        public async Task<bool> CheckAllAccessResourcesAsync<T, TId>(IEnumerable<TId> resourcesIds, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            // Removing duplicates keeps a repeated id from raising the expected count above what
            // the query can return.
            resourcesIds = resourcesIds.Distinct();
            var expectedCount = resourcesIds.Count();

            var query = DbSetWithIncludes<T>().Where(x => resourcesIds.Contains(x.Id));

            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            var filteredQuery = await accessChecker.AddFilterByOperationAsync(query, accessOperation, cToken);

            // Count runs over the enumerable, so it loads the matching entities instead of sending
            // a count query to the database.
            var actualResourcesIds = filteredQuery.AsEnumerable();
            var actualCount = actualResourcesIds.Count();

            return expectedCount == actualCount;
        }

        /// <summary>
        /// Puts the operation first and lets the resource default to null, then forwards to the
        /// resource-first overload.
        /// </summary>
        public async Task<bool> CheckAsync<T, TId>(AllowOperationType accessOperation, T? resource = null, CancellationToken cToken = default) where T : class, IEntity<TId>
            => await CheckAsync<T, TId>(resource, accessOperation, cToken);

        /// <summary>
        /// Maps a runtime resource type to the generic check on the matching entity; Model maps to
        /// ModelApplication, which DbSetWithIncludes projects from applications. An unlisted type
        /// throws NotImplementedException at call time rather than inside the returned task, since
        /// this method is not async.
        /// </summary>
        public Task<bool> CheckAsync(int resourceId, ResourceType resourceType, AllowOperationType accessOperation, CancellationToken cToken = default)
            => resourceType switch
            {
                ResourceType.Application => CheckAsync<Application, int>(resourceId, accessOperation, cToken),
                ResourceType.Model => CheckAsync<ModelApplication, int>(resourceId, accessOperation, cToken),
                ResourceType.Directory => CheckAsync<Directory, int>(resourceId, accessOperation, cToken),
                ResourceType.Dashboard => CheckAsync<Dashboard, int>(resourceId, accessOperation, cToken),
                ResourceType.DataSource => CheckAsync<DataSource, int>(resourceId, accessOperation, cToken),
                ResourceType.DataSet => CheckAsync<DataSet, int>(resourceId, accessOperation, cToken),
                ResourceType.Theme => CheckAsync<Theme, int>(resourceId, accessOperation, cToken),
                ResourceType.Visualization => CheckAsync<Visualization, int>(resourceId, accessOperation, cToken),
                _ => throw new NotImplementedException("CheckAsync not implemented for resourceType: " + resourceType.GetEnumDescriptionOrName())
            };

        /// <summary>
        /// Create goes to CheckCreateAsync even when the resource is null. For other operations, a
        /// null resource is denied and otherwise only its Id is checked, so unsaved changes on the
        /// object have no effect.
        /// </summary>
        public async Task<bool> CheckAsync<T, TId>(T? resource, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            if (accessOperation == AllowOperationType.Create)
            {
                return await CheckCreateAsync<T, TId>(resource, cToken);
            }

            if (resource == null)
            {
                return false;
            }

            return await CheckAsync<T, TId>(resource.Id, accessOperation, cToken);
        }

        /// <summary>
        /// Filters the whole set of T for the operation and then asks whether the given id is among
        /// the rows left, so the result is false both for an id with no row and for a denied one.
        /// </summary>
        public async Task<bool> CheckAsync<T, TId>(TId resourceId, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var logScope = _traceEventsLogger.DeriveTraceEventsLogScope($"{nameof(AccessCheckerFacade)}.{nameof(CheckAsync)}");
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            var query = await accessChecker.AddFilterByOperationAsync(DbSetWithIncludes<T>(), accessOperation, cToken);

            return await query.AnyAsync(x => x.Id.Equals(resourceId), cToken);
        }

        /// <summary>
        /// Fills in the resource's owner id and related entities, which changes the caller's
        /// object, then lets the checker judge that object in memory. A null resource matches no
        /// case in the switch of AddNecessaryForCreateIncludesAsync and ends in its
        /// NotImplementedException.
        /// </summary>
        public async Task<bool> CheckCreateAsync<T, TId>(T? resource, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            await AddNecessaryForCreateIncludesAsync(resource);
            return await accessChecker.CheckAsync(resource, AllowOperationType.Create, cToken);
        }

        /// <summary>
        /// Returns the entire set of T narrowed by the checker's filter for the operation.
        /// </summary>
        public Task<IQueryable<T>> GetAccessibleResourcesAsync<T, TId>(AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var logScope = _traceEventsLogger.DeriveTraceEventsLogScope($"{nameof(AccessCheckerFacade)}.{nameof(GetAccessibleResourcesAsync)}");
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);

            return accessChecker.AddFilterByOperationAsync(DbSetWithIncludes<T>(), accessOperation, cToken);
        }

        /// <summary>
        /// Same as above but first restricted to the given ids; ids without rows are simply absent
        /// from the result.
        /// </summary>
        public Task<IQueryable<T>> GetAccessibleResourcesAsync<T, TId>(IEnumerable<TId> resourcesIds, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            var query = DbSetWithIncludes<T>().Where(r => resourcesIds.Contains(r.Id));
            return accessChecker.AddFilterByOperationAsync(query, accessOperation, cToken);
        }

        /// <summary>
        /// A null resource yields no operations. Otherwise the resource is read again by Id through
        /// the checker's modifiers, and the enabled operations are taken from the single match.
        /// </summary>
        private async Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync<T, TId>(T resource, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            if (resource == null)
            {
                return Enumerable.Empty<AllowOperationType>();
            }
            var query = DbSetWithIncludes<T>();
            var modifiers = await (await accessChecker.WithModifiersAsync(query)).SingleOrDefaultAsync(x => x.Entity.Id.Equals(resource.Id), cToken);
            return modifiers.GetEnabledOperations();
        }

        /// <summary>
        /// Adds includes to the caller's query and lets the checker compute the operations of each
        /// entity.
        /// </summary>
        public Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(IQueryable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            return accessChecker.GetAccessOperationsAsync(AddNecessaryIncludes(resources), cToken);
        }

        /// <summary>
        /// Builds the query from the given ids, so the dictionary keys are entities read from the
        /// database.
        /// </summary>
        public Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(IEnumerable<TId> resourcesIds, CancellationToken cToken) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(_currentScopeUserInfo);
            var query = DbSetWithIncludes<T>().Where(x => resourcesIds.Contains(x.Id));
            return accessChecker.GetAccessOperationsAsync(query, cToken);
        }

        /// <summary>
        /// Concatenates the description of each allowed operation with no separator, so two
        /// operations described as A and B give AB; a null resource gives an empty string.
        /// </summary>
        public async Task<string> GetAccessOperationsStringAsync<T, TId>(T resource, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessOperations = await GetAccessOperationsAsync<T, TId>(resource, cToken);
            return string.Concat(accessOperations.Select(s => s.ToDescription()));
        }

        /// <summary>
        /// Loads the resource by id first; an id without a row gives a null resource and therefore
        /// an empty string.
        /// </summary>
        public async Task<string> GetAccessOperationsStringAsync<T, TId>(TId resourceId, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var logScope = _traceEventsLogger.DeriveTraceEventsLogScope($"{nameof(AccessCheckerFacade)}.{nameof(GetAccessOperationsStringAsync)}");
            using var trace = Traces.ZaldeTec.StartActivity();
            var resource = await DbSetWithIncludes<T>().SingleOrDefaultAsync(x => x.Id.Equals(resourceId), cToken);
            var accessOperations = await GetAccessOperationsAsync<T, TId>(resource, cToken);
            return string.Concat(accessOperations.Select(s => s.ToDescription()));
        }

        /// <summary>
        /// Turns the per-entity operation lists into strings, using the same concatenation as the
        /// single-resource overloads.
        /// </summary>
        public async Task<IDictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IQueryable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var accessOperations = await GetAccessOperationsAsync<T, TId>(AddNecessaryIncludes(resources), cToken);
            return accessOperations.ToDictionary(x => x.Key, x => string.Concat(x.Value.Select(type => type.ToDescription())));
        }

        /// <summary>
        /// Keys of the result are the entities read again from the database, not the instances
        /// passed in.
        /// </summary>
        public async Task<IDictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IEnumerable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var resourcesIds = resources.Select(r => r.Id);
            var query = DbSetWithIncludes<T>().Where(x => resourcesIds.Contains(x.Id));
            return await GetAccessOperationsStringAsync<T, TId>(query, cToken);
        }

        /// <summary>
        /// Keys the result by entity Id, so callers can look it up with their own objects' ids; the
        /// strings come from the modifiers rather than from the operation lists.
        /// </summary>
        public async Task<IDictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IEnumerable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            using var trace = Traces.ZaldeTec.StartActivity();
            var resourcesIds = resources.Select(r => r.Id);
            var query = DbSetWithIncludes<T>().Where(x => resourcesIds.Contains(x.Id));
            var modifiers = await WithModifiers<T, TId>(query, cToken);
            return modifiers.SelectEntityId<T, TId>()
                .ToDictionary(x => x.Entity, b => b.GetAllowedOperationsString());
        }

        /// <summary>
        /// Loads the resource once, then builds a scope info and checker for each user and keeps
        /// the users the checker allows. The order of input is kept, duplicates are kept, and an
        /// empty input gives an empty list. The checks run one after another, which matters because
        /// every scope info shares the one DbContext, and EF Core does not support concurrent
        /// operations on one context.
        /// </summary>
        public async Task<IEnumerable<string>> FilterUsersIdsByResourceAcessAsync<T, TId>(IEnumerable<string> usersIds, TId resourceId, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId>
        {
            var resource = await DbSetWithIncludes<T>().SingleOrDefaultAsync(x => x.Id.Equals(resourceId), cToken);
            var filteredUsers = new List<string>();

            foreach (var userId in usersIds)
            {
                var userScopeInfo = new CachedCustomScopeUserInfo(_dbContext, _cacheProvider, _currentScopeUserInfoSettings, userId, _traceEventsLogger);
                var accessChecker = _accessCheckerFactory.CreateForUser<T, TId>(userScopeInfo);
                if (await accessChecker.CheckAsync(resource, accessOperation, cToken))
                    filteredUsers.Add(userId);
            }
            return filteredUsers;
        }

        /// <summary>
        /// Maps the directory entity to the small DTO the check needs and checks it for the current
        /// user.
        /// </summary>
        public Task<bool> IsDirectoryAccessibleAsPersonal(Directory directory)
        {
            var directoryInfo = DirectoryMapper.MapToDirectoryInfoForCheckPersonalDTO(directory);
            return IsDirectoryAccessibleAsPersonalAsync(directoryInfo);
        }

        public async Task<bool> IsDirectoryAccessibleAsPersonalAsync(IDirectoryInfoForCheckPersonal directoryInfo, CancellationToken cToken = default)
        {
            var currentScopeUserInfo = await _currentScopeUserInfo.GetInfoAsync();
            return IsDirectoryAccessibleAsPersonal(directoryInfo, currentScopeUserInfo.UserId);
        }

        /// <summary>
        /// Requires all three conditions: a personal directory owned by this user and not locked. A
        /// personal, unlocked directory owned by u1 is accessible for userId u1, but not once it is
        /// locked or for another user.
        /// </summary>
        public bool IsDirectoryAccessibleAsPersonal(IDirectoryInfoForCheckPersonal directoryInfo, string userId)
        {
            ArgumentNullException.ThrowIfNull(directoryInfo);
            return directoryInfo.DirectoryType == DirectoryType.Personal && directoryInfo.OwnerId == userId && !directoryInfo.Locked;
        }

        /// <summary>
        /// ModelApplication is read by projecting rows of Application, with includes applied to
        /// Application, not from its own set. Only the listed properties are copied, and the rest
        /// keep their defaults. Filters and id lookups built by callers then apply to this
        /// projection.
        /// </summary>
        private IQueryable<T> DbSetWithIncludes<T>() where T : class
        {
            if (typeof(T) == typeof(ModelApplication))
            {
                return AddNecessaryIncludes(_dbContext.Set<Application>())
                    .Select(app => new ModelApplication
                    {
                        Id = app.Id,
                        ExternalId = app.ExternalId,
                        Name = app.Name,
                        Description = app.Description,
                        DirectoryId = app.DirectoryId,
                        Directory = app.Directory,
                        OwnerId = app.OwnerId,
                        Owner = app.Owner,
                        DatasourceId = app.DatasourceId,
                        DateCreated = app.DateCreated,
                        DateModified = app.DateModified,
                        DatePublished = app.DatePublished,
                        CreatedBy = app.CreatedBy,
                        ModifiedBy = app.ModifiedBy
                    }) as IQueryable<T>;
            }

            return AddNecessaryIncludes(_dbContext.Set<T>());
        }

        /// <summary>
        /// Every query path goes through here, so the include service decides which related data
        /// the checkers can rely on.
        /// </summary>
        private IQueryable<T> AddNecessaryIncludes<T>(IQueryable<T> resources) where T : class
        {
            return _includeService.AddNecessaryIncludes(resources);
        }

        /// <summary>
        /// Prepares an unsaved resource for a Create check by setting its owner and loading the
        /// related rows its foreign keys point to. The owner id is filled in first, so the Owner
        /// lookups below use the current user's id when none was set. Each lookup leaves the
        /// navigation null when no row matches, and a type not listed throws
        /// NotImplementedException.
        /// </summary>
        private async Task AddNecessaryForCreateIncludesAsync<T>(T resource) where T : class
        {
            if (resource is IResourceWithOwner<int> resourceWithOwner && resourceWithOwner.OwnerId == null)
            {
                var currentScopeUserInfo = await _currentScopeUserInfo.GetInfoAsync();
                resourceWithOwner.OwnerId = currentScopeUserInfo.UserId;
            }

            switch (resource)
            {
                case Directory directory:
                    var parentOwner = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == directory.OwnerId);
                    directory.Owner = parentOwner;
                    break;

                case ModelApplication modelApp:
                    var directory1 = await _dbContext.Directories.FirstOrDefaultAsync(d => d.Id == modelApp.DirectoryId);
                    var owner = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == modelApp.OwnerId);
                    modelApp.Directory = directory1;
                    modelApp.Owner = owner;
                    break;

                case Application application:
                    var directory2 = await _dbContext.Directories.FirstOrDefaultAsync(d => d.Id == application.DirectoryId);
                    var owner1 = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == application.OwnerId);
                    application.Directory = directory2;
                    application.Owner = owner1;
                    break;

                case Dashboard dashboard:
                    // Unlike the other cases, the dashboard's application is loaded together with
                    // that application's directory.
                    var application2 = await _dbContext.Applications.Include(app => app.Directory).FirstOrDefaultAsync(app => app.Id == dashboard.ApplicationId);
                    var owner2 = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == dashboard.OwnerId);
                    dashboard.Application = application2;
                    dashboard.Owner = owner2;
                    break;

                case DataSource datasource:
                    var owner3 = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == datasource.OwnerId);
                    datasource.Owner = owner3;
                    break;

                case DataSet dataset:
                    var datasource1 = await _dbContext.DataSources.FirstOrDefaultAsync(ds => ds.Id == dataset.DataSourceId);
                    var owner4 = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == dataset.OwnerId);
                    dataset.DataSource = datasource1;
                    dataset.Owner = owner4;
                    break;

                case Theme theme:
                    var owner5 = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == theme.OwnerId);
                    theme.Owner = owner5;
                    break;

                case Visualization visualization:
                    var owner6 = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == visualization.OwnerId);
                    visualization.Owner = owner6;
                    break;

                default:
                    throw new NotImplementedException($"AddNecessaryForCreateIncludes not implemented for type: {typeof(T)}");
            }
        }

        /// <summary>
        /// Returns the distinct requested ids the scope user may not use for the operation,
        /// including ids with no row. With ids [1, 2, 2, 9], where 1 is accessible, 2 is denied and
        /// 9 does not exist, the result is [2, 9] in first-occurrence order.
        /// </summary>
        public async Task<List<TId>> GetInaccessibleResourceIdsAsync<T, TId>(IEnumerable<TId> resourceIds, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default)
            where T : class, IEntity<TId>
        {
            var resourceIdsList = resourceIds.Distinct().ToList();
            var accessibleResourcesQuery = await GetAccessibleResourcesAsync<T, TId>(resourceIdsList, accessOperation, cToken);
            var accessibleResourceIds = accessibleResourcesQuery.Select(x => x.Id).ToList();
            var inaccessibleResourceIds = resourceIdsList.Except(accessibleResourceIds).ToList();
            return inaccessibleResourceIds;
        }

        /// <summary>
        /// Returns this same facade when the given user is the current non-empty user. Otherwise it
        /// returns a new facade whose checks run for that user while sharing this facade's context,
        /// cache, settings and services; a null or empty id always leads to a new facade.
        /// </summary>
        public IAccessCheckerFacade WithUser(string userId)
        {
            if (!string.IsNullOrEmpty(userId) && userId == _currentScopeUserInfo.UserIdOrNull)
            {
                return this;
            }
            var cachedCustomScopeUserInfo = new CachedCustomScopeUserInfo(_dbContext, _cacheProvider, _currentScopeUserInfoSettings, userId, _traceEventsLogger);
            return new AccessCheckerFacade(_accessCheckerFactory, _dbContext, cachedCustomScopeUserInfo, _currentScopeUserInfoSettings, _cacheProvider, _includeService, _traceEventsLogger);
        }

        /// <summary>
        /// Wraps this facade in a trace decorator that records the given reason.
        /// </summary>
        public IAccessCheckerFacade WithTrace(string reason = "Check access permissions")
        {
            return new AccessCheckerFacadeTraceDecorator(this, _traceEventsLogger, reason);
        }
    }
}
