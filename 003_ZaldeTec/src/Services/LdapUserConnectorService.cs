/*
 * Manages LDAP user connectors kept in the database: it lists, counts, pages, creates, updates and
 * deletes connector settings along with their connector record and optional load scheduler, and it
 * links users and groups to connectors. Read methods load an LdapUserConnectorSetting with its
 * Connector, and usually its LoadScheduler, then map it to the LdapUserConnector model with
 * AutoMapper. Create and update reject a name that another connector already uses, save, and then
 * write a security audit record through LogAuditEvent. Delete uses
 * GetNotDuplicatedUserIdsInConnector to remove only the users tied to no other connector, then
 * removes references, connector and settings in one save. Most methods turn cancellation into
 * Abort and any other exception into Error.
 */
using System.Text.RegularExpressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.UserConnectors;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.UserConnectors;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Services;

/// <inheritdoc />
public sealed class LdapUserConnectorService : IUserConnectorService<LdapUserConnector>
{
    /// <summary>
    /// Every query and change in this service goes through this one context. Changes are committed
    /// only by the SaveChangesAsync calls inside each method, or by the caller when
    /// AddUserConnectorReferenceByUserIdAsync is told not to save.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IMapper _mapper;
    /// <summary>
    /// Used only in DeleteConnectorAsync, to find and delete users and to read user names for the
    /// warning log.
    /// </summary>
    private readonly UserManager<ZaldeTecUser> _userManager;
    /// <summary>
    /// Blocks a user's active tokens before that user is deleted together with a connector.
    /// </summary>
    private readonly IUserTokenService _userTokenService;
    /// <summary>
    /// Receives security records for connector create and update, and user audit logs for users
    /// deleted together with a connector.
    /// </summary>
    private readonly IAuditService _auditService;
    /// <summary>
    /// Supplies the error message returned when an update targets a stored connector whose type is
    /// not LDAP.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Notified of each user deletion before the account is removed.
    /// </summary>
    private readonly IUserMediator _userMediator;
    private readonly ILogger<LdapUserConnectorService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="LdapUserConnectorService"/> class.
    /// </summary>
    public LdapUserConnectorService(ZaldeTecDatabaseContext dbContext, IMapper mapper, UserManager<ZaldeTecUser> userManager, IUserTokenService userTokenService, IAuditService auditService, IStringLocalizer<SharedResource> localizer, IUserMediator userMediator, ILogger<LdapUserConnectorService> logger)
    {
        _dbContext = dbContext;
        _mapper = mapper;
        _userManager = userManager;
        _userTokenService = userTokenService;
        _auditService = auditService;
        _localizer = localizer;
        _userMediator = userMediator;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IOperationResult<int>> GetConnectorsCountAsync(CancellationToken cToken = default)
    {
        try
        {
            // Counts distinct ids of LDAP-type connectors. On cancellation the result is Abort
            // with a value of 0.
            return OperationResult.Success(await _dbContext.UserConnectors.Where(w => w.Type == UserConnectorType.Ldap).Select(x => x.Id).Distinct().CountAsync(cToken));
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort(0);
        }
        catch (Exception exc)
        {
            return OperationResult.Error<int>(exc);
        }
    }
    
    /// <inheritdoc />
    public Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default) =>
        _dbContext.UserConnectors.AnyAsync(x => x.Type == UserConnectorType.Ldap && x.IsEnabled, cToken);
    
    /// <inheritdoc />
    public async Task<IOperationResult<IEnumerable<LdapUserConnector>>> GetAllConnectorsAsync(BasePaginator paginator, CancellationToken cToken = default)
    {
        try
        {
            // The search filter runs as part of the database query. Ranking and paging run in
            // memory after every match has been loaded.
            cToken.CheckCancellationRequest();
            var allQuery = _dbContext.LdapUserConnectorSettings
                .Include(x => x.Connector)
                .ThenInclude(x => x.LoadScheduler)
                .AsQueryable();
            
            // With no search text every LDAP setting row is loaded. Otherwise a row is kept when
            // its connector name or description matches the search text case-insensitively. The
            // text is treated as a regular expression pattern, not as a literal.
            if (!string.IsNullOrEmpty(paginator.SearchText))
            {
                allQuery = allQuery
                    .Where(x => Regex.IsMatch(x.Connector.Name, paginator.SearchText, RegexOptions.IgnoreCase) ||
                                Regex.IsMatch(x.Connector.Description, paginator.SearchText, RegexOptions.IgnoreCase));
            }
            
            cToken.CheckCancellationRequest();
            var ldapUserConnectorSettings = await allQuery.ToListAsync(cToken);
            if (ldapUserConnectorSettings is {Count: > 0})
            {
                cToken.CheckCancellationRequest();
                // Null search text becomes empty, so every StartsWith and Contains test below is
                // true and the order falls through to connector id, highest first.
                var searchText = paginator.SearchText ?? string.Empty;
                // Ranking order: name starts with the text, then name contains it, then the same
                // two tests on the description, where a null description sorts last, then id
                // descending. These tests are case-sensitive, unlike the filter. Pages are
                // one-based, so CountOnPage 10 with CurrentPage 3 skips 20 rows and takes rows 21
                // to 30.
                ldapUserConnectorSettings = ldapUserConnectorSettings
                    .OrderByDescending(x => x.Connector.Name.StartsWith(searchText))
                    .ThenByDescending(x => x.Connector.Name.Contains(searchText))
                    .ThenByDescending(x => x.Connector.Description?.StartsWith(searchText))
                    .ThenByDescending(x => x.Connector.Description?.Contains(searchText))
                    .ThenByDescending(x => x.Connector.Id)
                    .Skip(paginator.Pager.CountOnPage * (paginator.Pager.CurrentPage - 1))
                    .Take(paginator.Pager.CountOnPage)
                    .ToList();
            }
            // An empty list yields NotFound. That covers both no matches and a page past the last
            // row.
            return ldapUserConnectorSettings is not {Count: 0}
                ? OperationResult.Success(_mapper.Map<IEnumerable<LdapUserConnector>>(ldapUserConnectorSettings))
                : OperationResult.NotFound<IEnumerable<LdapUserConnector>>();
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns Abort with a null result.
            return OperationResult.Abort<IEnumerable<LdapUserConnector>>(null);
        }
        catch (Exception exc)
        {
            return OperationResult.Error<IEnumerable<LdapUserConnector>>(exc);
        }
    }

    /// <inheritdoc />
    public async Task<IOperationResult<LdapUserConnector>> GetConnectorByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // Looks up settings by their connector's id, not by the settings row's own key.
            var res = await _dbContext.LdapUserConnectorSettings
                .Include(x => x.Connector)
                .ThenInclude(x => x.LoadScheduler)
                .FirstOrDefaultAsync(x => x.Connector.Id == id, cToken);

            var resModel = _mapper.Map<LdapUserConnectorSetting, LdapUserConnector>(res);
            // When no settings row has that connector id, the result is NotFound.
            return res is null
                ? OperationResult.NotFound<LdapUserConnector>()
                : OperationResult.Success(resModel);
        }
        catch (OperationCanceledException ex)
        {
            // This path builds the Aborted result through the constructor so that the cancellation
            // exception stays attached.
            return new OperationResult<LdapUserConnector>(StatusOperation.Aborted, ex);
        }
        catch (Exception exc)
        {
            return OperationResult.Error<LdapUserConnector>(exc);
        }
    }

    /// <summary>
    /// Returns the ids of users referenced by connector id and by no other connector, so that
    /// DeleteConnectorAsync deletes only those users. Example: users A and B reference connector 5,
    /// and B also references connector 7. For id 5 the result is just A. The queries are deferred
    /// and run when ToArray is called.
    /// </summary>
    private string[] GetNotDuplicatedUserIdsInConnector(int id, CancellationToken cToken = default)
    {
        cToken.CheckCancellationRequest();

        var usersQuery = _dbContext.UserConnectorReferences
            .Where(x => x.Connector.Id == id)
            .Select(x => x.UserId)
            .Distinct();
        
        cToken.CheckCancellationRequest();

        // Selects the references to other connectors whose user also belongs to this connector.
        var duplicatedUsersInConnectorQuery = _dbContext.UserConnectorReferences
            .Where(x => x.Connector.Id != id && usersQuery.Contains(x.UserId))
            .Select(x => x.UserId);
        // Except drops those shared users, and as a set operation it also drops repeated ids.
        return usersQuery.Except(duplicatedUsersInConnectorQuery).ToArray();
    }
    
    /// <inheritdoc />
    public async Task<IOperationResult<LdapUserConnector>> GetUserConnectorByUserIdAsync(string userId, CancellationToken cToken = default)
    {
        try
        {
            // Takes the id of the first enabled LDAP connector that references the user. With no
            // match, FirstOrDefaultAsync gives the default 0.
            var findId = await _dbContext.UserConnectorReferences
                .Include(x => x.Connector)
                .Where(x =>
                    x.Connector.IsEnabled &&
                    x.Connector.Type == UserConnectorType.Ldap &&
                    x.UserId == userId)
                .Select(x => x.Connector.Id)
                .FirstOrDefaultAsync(cToken);

            // An id of 0 or below, including that default, ends as NotFound.
            if (findId <= 0) return OperationResult.NotFound<LdapUserConnector>();

            // Loads the settings in a second query. A matching connector with no LDAP settings row
            // also yields NotFound.
            var connector = await _dbContext.LdapUserConnectorSettings
                .Include(x => x.Connector)
                .FirstOrDefaultAsync(x => x.Connector.Id == findId, cToken);
			
            return connector is null 
                ? OperationResult.NotFound<LdapUserConnector>() 
                : OperationResult.Success<LdapUserConnector>(_mapper.Map<LdapUserConnector>(connector));
        }
        catch (OperationCanceledException ex)
        {
            return new OperationResult<LdapUserConnector>(StatusOperation.Aborted, ex);
        }
        catch (Exception exc)
        {
            return OperationResult.Error<LdapUserConnector>(exc);
        }
    }

    /// <inheritdoc />
    public async Task<IOperationResult<LdapUserConnector>> CreateConnectorAsync(LdapUserConnector value, CancellationToken cToken = default)
    {
        try
        {
            // A name already used by a connector of any type, not only LDAP, is rejected before
            // anything is added.
            if (await _dbContext.UserConnectors.AnyAsync(x => x.Name == value.Connector.Name, cToken))
            {
                return OperationResult.Error<LdapUserConnector>(new UserConnectorDuplicateException());
            }
            
            // Sets the creation time here in UTC, overwriting whatever value was mapped from the
            // model.
            var ucDb = _mapper.Map<LdapUserConnectorSetting>(value);
            ucDb.Connector.DateCreated = DateTime.UtcNow;
            // Keeps the tracked entity so the scheduler can point at its connector. After saving,
            // it is mapped back with the database-generated ids filled in.
            var uc = (await _dbContext.LdapUserConnectorSettings.AddAsync(ucDb, cToken)).Entity;

            // A scheduler row is created only when cron settings are given. It is linked through
            // its navigation property, so the single save inserts settings, connector and
            // scheduler together.
            if (value.CronSettings is { } cronSettings)
            {
                var scheduler = _mapper.Map<UserConnectorLoadScheduler>(value.CronSettings);
                scheduler.UserConnector = uc.Connector;
                _dbContext.UserConnectorLoadSchedulers.Add(scheduler);
            }

            await _dbContext.SaveChangesAsync(cToken);

            var resModel = _mapper.Map<LdapUserConnector>(uc);
            // The audit runs only after a successful save. A null old value makes LogAuditEvent
            // record the initial parameters rather than a difference.
            await LogAuditEvent(null, resModel, SecurityLoggableAction.LdapConnectionCreated, "LDAP users connector was created");

            return OperationResult.Success(resModel);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<LdapUserConnector>(null);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<LdapUserConnector>(exception);
        }
    }

    /// <inheritdoc />
    public async Task<IOperationResult<LdapUserConnector>> UpdateConnectorAsync(int id, LdapUserConnector value, CancellationToken cToken = default)
    {
        try
        {
            var cronSettings = value.CronSettings;
            
            // FirstAsync throws when no settings exist for the connector id. The outer catch turns
            // that into an Error result, not NotFound.
            var connectorSettings = await _dbContext.LdapUserConnectorSettings
                .Include(x => x.Connector)
                .ThenInclude(x => x.LoadScheduler)
                .FirstAsync(f => f.ConnectorId == id,  cancellationToken: cToken);
            
            // The duplicate check runs only when the name really changes, compared ordinally. It
            // excludes the connector itself, so saving under an unchanged name never counts as a
            // clash.
            if (!string.Equals(connectorSettings.Connector.Name, value.Connector.Name, StringComparison.Ordinal) &&
                await _dbContext.UserConnectors.AnyAsync(x => x.Name == value.Connector.Name && x.Id != id, cToken))
            {
                return OperationResult.Error<LdapUserConnector>(new UserConnectorDuplicateException());
            }
            // Takes a model copy of the stored state before the new values are mapped onto the
            // tracked entity, so the audit can show what changed.
            var oldCopy = _mapper.Map<LdapUserConnector>(connectorSettings);
            try
            {
                var uc = connectorSettings.Connector;
                // A settings row loaded without its connector gives NotFound.
                if (uc is null)
                {
                    return OperationResult.NotFound<LdapUserConnector>();
                }
                
                // The stored connector must be of LDAP type. Otherwise the localized message is
                // returned as an Error.
                if (uc.Type != UserConnectorType.Ldap)
                {
                    return OperationResult.Error<LdapUserConnector>(new Exception(_localizer["UserConnector.TypeImmutable"].ToString()));
                }

                // Maps the incoming values onto the tracked settings in place, and Update marks
                // them as modified.
                _mapper.Map(value, connectorSettings);
                _dbContext.LdapUserConnectorSettings.Update(connectorSettings);
                
                // A null cron value leaves any existing scheduler untouched. With cron settings, a
                // missing scheduler is created first and then filled in.
                if (cronSettings is not null)
                {
                    uc.LoadScheduler ??= new UserConnectorLoadScheduler();
                    _mapper.Map(cronSettings, uc.LoadScheduler);
                    _dbContext.UserConnectors.Update(uc);
                }

                // Cancellation and failures during the save are caught by the inner handlers, so
                // no audit record is written for a failed update.
                await _dbContext.SaveChangesAsync(cToken);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<LdapUserConnector>(null);
            }
            catch (Exception ex)
            {
                return OperationResult.Error<LdapUserConnector>(ex);
            }

            // The audit compares the stored copy with the incoming model, not with the entity
            // after mapping.
            await LogAuditEvent(oldCopy, value, SecurityLoggableAction.LdapConnectionEdited, "LDAP users connector was updated");

            // Returns the updated entity mapped back to the model.
            return OperationResult.Success<LdapUserConnector>(_mapper.Map<LdapUserConnector>(connectorSettings));
        }
        catch (OperationCanceledException ex)
        {
            return new OperationResult<LdapUserConnector>(StatusOperation.Aborted, ex);
        }
        catch (Exception exc)
        {
            return OperationResult.Error<LdapUserConnector>(exc);
        }
    }

    /// <summary>
    /// For a new connector, builds the parameters from the initial values of the new model. For an
    /// edit, builds them from the differences between a mapped copy of the old model and the new
    /// one. The record takes its name and id from newValue.Connector. The audit task is returned
    /// without being awaited here, so callers await it.
    /// </summary>
    private Task LogAuditEvent(LdapUserConnector? oldValue, LdapUserConnector newValue, SecurityLoggableAction action, string logMessage)
    {
        var parameters = oldValue is null
            ? _mapper.Map<LdapUserConnector>(newValue).BuildInitialParameters().ToList()
            : _mapper.Map<LdapUserConnector>(oldValue)
                .ShowDifferenceWithDto(newValue).ToList();
        
        return _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Error, "UserConnector", newValue.Connector.Name, newValue.Connector.Id.ToString(), parameters,
            "Success", logMessage);
    }

    /// <inheritdoc />
    public async Task<IOperationResult> DeleteConnectorAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // Finds the settings by connector id and includes the scheduler, so the whole
            // connector graph is tracked for removal.
            var connectorSettings = await _dbContext.LdapUserConnectorSettings.Include(x => x.Connector).ThenInclude(x => x.LoadScheduler).FirstOrDefaultAsync(x => x.Connector.Id == id, cToken);
            if(connectorSettings is null)
                return OperationResult.NotFound();
            
            // Only users whose sole connector is this one get deleted. Users who also belong to
            // another connector just lose this reference further down.
            var connectorUsersIds = GetNotDuplicatedUserIdsInConnector(id);
            
            var deletedUsersNames = new List<string>();
            var disconnectedUsersNames = new List<string>();
            // Personal directories are queued for removal and tokens are blocked even when the
            // user account is not found. Audit, notification and deletion run only for a user that
            // was found.
            foreach (var userId in connectorUsersIds)
            {
                var evvivioUser = await _userManager.FindByIdAsync(userId);
                
                // delete DirectoryDevelop
                var userDirectoryDevelop = await _dbContext.Directories
                    .Where(d => (int)d.DirectoryType == (int)DirectoryType.Personal && d.OwnerId == userId).
                    ToListAsync(cToken);
                // Personal directories owned by the user are only queued on the context for
                // removal here.
                if (userDirectoryDevelop.Count > 0) 
                    _dbContext.RemoveRange(userDirectoryDevelop);
                
                // block user jwt tokens
                await _userTokenService.BlockActiveTokensAsync(userId, cToken);
                
                // delete user (not only disconnect)
                if (evvivioUser is not null)
                {
                    // The audit log and the mediator notification run before deletion, while the
                    // user still exists.
                    _auditService.AddUserAuditLogs(evvivioUser, ChangeType.Deleted);
                    await _userMediator.Notify(evvivioUser, ChangeType.Deleted, cancellationToken: cToken);
                    await _userManager.DeleteAsync(evvivioUser);
                    deletedUsersNames.Add(evvivioUser.UserName);
                }
            }
            
            // delete all connector associations with users 
            var connectorReferences = _dbContext.UserConnectorReferences
                .Where(x => x.Connector.Id == connectorSettings.Connector.Id).ToList();
            // Removes every reference to this connector, including those of users kept because
            // they belong to other connectors.
            _dbContext.UserConnectorReferences.RemoveRange(connectorReferences);

            // delete connector 
            _dbContext.UserConnectors.Remove(connectorSettings.Connector);
            // Connector and settings are removed together and saved in one call along with the
            // queued directory and reference removals.
            _dbContext.LdapUserConnectorSettings.Remove(connectorSettings);
            
            await _dbContext.SaveChangesAsync(cToken);

            // The names of disconnected users are gathered only when warnings are logged, because
            // that costs one user lookup per reference.
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                // References whose user is not in the deleted set belong to users kept alive by
                // other connectors. The list was loaded before the save, so it still holds them.
                var disconnectedUsers = connectorReferences
                    .Where(ucr => !connectorUsersIds.Contains(ucr.UserId)).ToList();
                foreach (var ucr in disconnectedUsers)
                {
                    var evvivioUser = await _userManager.FindByIdAsync(ucr.UserId);
                    if (evvivioUser is not null)
                    {
                        disconnectedUsersNames.Add(evvivioUser.UserName);
                    }
                }
                
                // Logs the connector id, the deleted user names and the disconnected user names as
                // comma-separated lists.
                _logger.LogWarning("LDAP user connector ID \"{connectorId}\" was deleted.\n{deletedUsersCount} users deleted: {deletedUserNames}\nUser connector was disconnected from {disconnectedUsersCount} users: {disconnectedUserNames}.", id, deletedUsersNames.Count, string.Join(',', deletedUsersNames), disconnectedUsersNames.Count, string.Join(',', disconnectedUsersNames));
            }
            
            return OperationResult.Success();
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort();
        }
        catch (Exception exc)
        {
            return OperationResult.Error(exc);
        }
    }
    
    /// <inheritdoc />
    public Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, CancellationToken cToken = default) =>
        _dbContext.UserConnectorReferences.AsNoTracking().AnyAsync(x => x.UserId.ToLower() == userId.ToLower() && x.Connector.Id == connectorId, cToken);
    
    /// <inheritdoc />
    public async Task<IOperationResult<bool>> AddUserConnectorReferenceByUserIdAsync(
        string userId,
        int connectorId,
        bool afterSaveChanges = true,
        CancellationToken cToken = default)
    {
        try
        {
            // Matches the user id exactly. An existing link is an Error here, whereas the group
            // variant returns Success(false).
            if (await _dbContext.UserConnectorReferences.AnyAsync(x => x.UserId == userId && x.Connector.Id == connectorId, cToken))
            {
                return OperationResult.Error<bool>(new UserConnectorReferenceExistsException());
            }
            
            // Any connector type is accepted. Only a missing id is rejected.
            var connector = await _dbContext.UserConnectors.FirstOrDefaultAsync(x => x.Id == connectorId, cToken);
            if (connector is null)
            {
                return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException($"Connector with id {connectorId} not found"));
            }

            // Sets Id to 0 so the database generates the key.
            await _dbContext.UserConnectorReferences.AddAsync(new UserConnectorReference
            {
                Id = 0,
                UserId = userId,
                Connector = connector
            }, cToken);

            // When afterSaveChanges is false, the reference is only tracked and the caller must
            // save the context. Success(true) is returned either way.
            if (afterSaveChanges)
            {
                await _dbContext.SaveChangesAsync(cToken);
            }

            return OperationResult.Success(true);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort(false);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<bool>(exception);
        }
    }


    /// <summary>
    /// Links a group to a connector unless the link exists; true when a link was added.
    /// </summary>
    public async Task<IOperationResult<bool>> AddUserGroupConnectorReferenceAsync(int groupId, int connectorId, CancellationToken cToken = default)
    {
        try
        {
            // An existing group link is not an error. It returns Success with false to show that
            // nothing was added.
            if (await _dbContext.GroupConnectorReferences.AnyAsync(x => x.GroupId == groupId && x.UserConnectorId == connectorId, cToken))
            {
                return OperationResult.Success(false);
            }

            if (!await _dbContext.UserConnectors.AnyAsync(x => x.Id == connectorId, cToken))
            {
                return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException($"Connector with id {connectorId} not found"));
            }

            // Adds the link by foreign key ids alone, without loading the group or the connector.
            await _dbContext.GroupConnectorReferences.AddAsync(new GroupConnectorReference
            {
                GroupId = groupId,
                UserConnectorId = connectorId
            }, cToken);
            await _dbContext.SaveChangesAsync(cToken);

            return OperationResult.Success(true);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort(false);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<bool>(exception);
        }
    }

    /// <inheritdoc />
    public async Task<IOperationResult<IEnumerable<LdapUserConnector>>> GetActiveConnectorsAsync(CancellationToken cToken = default)
    {
        try
        {
            // Keeps only enabled connectors and does not load their schedulers.
            var res = await _dbContext.LdapUserConnectorSettings
                .Include(x => x.Connector).Where(w => w.Connector.IsEnabled).ToListAsync(cToken);
			
            // An empty list gives NotFound instead of an empty success.
            return res is {Count: 0}
                ? OperationResult.NotFound<IEnumerable<LdapUserConnector>>()
                : OperationResult.Success(_mapper.Map<IEnumerable<LdapUserConnectorSetting>, IEnumerable<LdapUserConnector>>(res));
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<IEnumerable<LdapUserConnector>>(null);
        }
        catch (Exception exc)
        {
            return OperationResult.Error<IEnumerable<LdapUserConnector>>(exc);
        }
    }
    
    /// <inheritdoc />
    public async Task<IOperationResult<ZaldeTec.Core.Query.PagedList<LdapUserConnector>>> GetConnectorsPageAsync(
        IQueryPaging? paging = null,
        IQueryFilter? filter = null,
        IEnumerable<IQueryOrdering>? sort = null,
        IQuerySearchFilter? search = null,
        CancellationToken cToken = default)
    {
        try
        {
            // The default order is newest connector first. The query is then projected to
            // LdapConnectorQueryModel. Filter, search and ordering arguments built for another
            // model type become null through the as-casts.
            var queryable =
                _dbContext.LdapUserConnectorSettings
                    .Include(x => x.Connector)
                    .ThenInclude(x => x.LoadScheduler)
                    .OrderByDescending(x => x.Connector.DateCreated, OrderMode.Default)
#pragma warning disable CA1416
                    .ProjectTo<LdapConnectorQueryModel>(_mapper.ConfigurationProvider)
                    .ApplyFilter(filter as IQueryFilter<LdapConnectorQueryModel>)
                    .ApplySearchFilter(search as IQuerySearchFilter<LdapConnectorQueryModel>)
                    .ApplyOrdering(sort?.OfType<IQueryOrdering<LdapConnectorQueryModel>>());
#pragma warning restore CA1416

            // Paging runs on the composed query, and the resulting page is then mapped back to the
            // connector model.
            var resAll = await queryable.ToPagedListAsync(paging, cToken);

            return OperationResult.Success(resAll.Map<LdapConnectorQueryModel, LdapUserConnector>(_mapper));
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<ZaldeTec.Core.Query.PagedList<LdapUserConnector>>(null);
        }
        catch(Exception exception)
        {
            return OperationResult.Error<ZaldeTec.Core.Query.PagedList<LdapUserConnector>>(exception);
        }
    }

    #region Stubs

    /// <inheritdoc />
    public Task<IOperationResult> CheckConnectionAsync(LdapUserConnector settings, CancellationToken cToken = default) => throw new NotSupportedException();
    
    /// <inheritdoc />
    public async Task<bool> IsAnyLazyConnectorEnabledAsync(CancellationToken cToken = default)
    {
        // Returns true only when at least one enabled LDAP connector has UseLazyLoad set. A
        // NotFound, Abort or Error result counts as false.
        var connectors = await GetActiveConnectorsAsync(cToken);
        return connectors.Status == StatusOperation.Success && connectors.Result.Any(x => x.UseLazyLoad);
    }
    
    #endregion
}
