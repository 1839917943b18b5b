/*
 * Manages OpenID connectors, each stored as a settings row linked to a general connector row,
 * along with the links between users or groups and connectors. Reads go through the shared EF
 * database context with the connector navigation included, and AutoMapper turns entities or
 * projected query models into DTOs. Many methods return operation results instead of throwing:
 * NotFound, Abort on cancellation, or Error carrying the caught exception. Deleting a connector
 * also deletes the users that belong to no other connector, along with their personal directories,
 * after auditing and notifying each deletion. Connection checks are handed to the OpenID provider.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZALDETEC.ExternalUserImport.Dto;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.UserConnectors;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.UserConnectors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

/// <summary>
/// Keeps no state of its own beyond the injected dependencies, so all data lives in the shared
/// database context and every write becomes durable only through SaveChangesAsync on it.
/// </summary>
public sealed class OpenIdUserConnectorService : IUserConnectorService<OpenIdUserConnectorDTO>
{
    /// <summary>
    /// Writes from every method are staged here, so a reference added with afterSaveChanges false
    /// stays pending until some later save on this same context.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _dbContext;

    private readonly IMapper _mapper;

    private readonly UserManager<ZaldeTecUser> _userManager;

    private readonly IStringLocalizer<SharedResource> _localizer;

    private readonly IUserMediator _userMediator;

    private readonly IOpenIdProvider _openIdProvider;

    private readonly IAuditService _auditService;

    public OpenIdUserConnectorService(ZaldeTecDatabaseContext dbContext, IMapper mapper, 
        UserManager<ZaldeTecUser> userManager, IStringLocalizer<SharedResource> localizer, 
        IUserMediator userMediator, IOpenIdProvider openIdProvider, IAuditService auditService)
    {
        _dbContext = dbContext;
        _mapper = mapper;
        _userManager = userManager;
        _localizer = localizer;
        _userMediator = userMediator;
        _openIdProvider = openIdProvider;
        _auditService = auditService;
    }

    public async Task<IOperationResult<int>> GetConnectorsCountAsync(CancellationToken cToken = default)
    {
        try
        {
            // Counts OpenId-type connector rows by distinct id; a database failure comes back as
            // an Error result rather than an exception.
            var count = await _dbContext.UserConnectors.Where(x => x.Type == UserConnectorType.OpenId).Select(x => x.Id).Distinct().CountAsync(cToken);
            
            return OperationResult.Success(count);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<int>(ex);
        }
    }

    public Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default)
    {
        // Has no try/catch, unlike the count, so database exceptions reach the caller; true only
        // when at least one OpenId connector has IsEnabled set.
        return _dbContext.UserConnectors.AnyAsync(x => x.Type == UserConnectorType.OpenId && x.IsEnabled, cToken);
    }

    public async Task<IOperationResult<IEnumerable<OpenIdUserConnectorDTO>>> GetAllConnectorsAsync(BasePaginator paginator
        ,CancellationToken cToken = default)
    {
        // Sorts by connector name in the query; because LINQ to Objects sorting is stable, this
        // name order survives as the tie-breaker under the relevance sort further down.
        var queryable = _dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector).OrderBy(o => o.Connector.Name).AsQueryable();
        
        // Treats the search text as a case-insensitive regular expression tested against the name
        // or the description; a null paginator or empty text skips filtering.
        if (paginator is not null && !string.IsNullOrEmpty(paginator.SearchText))
        {
            queryable = queryable.Where(x => Regex.IsMatch(x.Connector.Name, paginator.SearchText, RegexOptions.IgnoreCase)
                                             || Regex.IsMatch(x.Connector.Description, paginator.SearchText, RegexOptions.IgnoreCase)
            );
        }

        // Loads the whole filtered set, so paging below happens in memory rather than in the
        // database.
        var result = await queryable.ToListAsync(cToken);

        // Re-ranks rows with a paginator: name starts with the text, then name contains it, then
        // description starts with it, then contains it, all case-sensitive, unlike the regex
        // filter. Then it takes one page; with CountOnPage 10 and CurrentPage 3 it skips 20 rows
        // and takes 10.
        if (result is not null && result.Count > 0 && paginator is not null)
        {
            // Writes back to the caller's paginator; with empty text every StartsWith/Contains is
            // true, so the result keeps plain name order.
            paginator.SearchText ??= string.Empty;
            result = result
                .OrderByDescending(x => x.Connector.Name.StartsWith(paginator.SearchText))
                .ThenByDescending(x => x.Connector.Name.Contains(paginator.SearchText))
                .ThenByDescending(x => x.Connector.Description?.StartsWith(paginator.SearchText))
                .ThenByDescending(x => x.Connector.Description?.Contains(paginator.SearchText))
                .Skip(paginator.Pager.CountOnPage * (paginator.Pager.CurrentPage - 1))
                .Take(paginator.Pager.CountOnPage)
                .ToList();
        }

        // Returns NotFound for an empty list, including a page past the last match.
        return result is { Count: 0 }
            ? OperationResult.NotFound<IEnumerable<OpenIdUserConnectorDTO>>()
            : OperationResult.Success(_mapper.Map<IEnumerable<OpenIdUserConnectorDTO>>(result));
    }

    public async Task<IOperationResult<IEnumerable<OpenIdUserConnectorDTO>>> GetActiveConnectorsAsync(CancellationToken cToken = default)
    {
        // Returns only settings whose connector is enabled, with no ordering applied and no
        // try/catch around the query.
        var queryable = _dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector).Where(w => w.Connector.IsEnabled);
        var result = await queryable.ToListAsync(cToken);

        return result is { Count: 0 }
            ? OperationResult.NotFound<IEnumerable<OpenIdUserConnectorDTO>>()
            : OperationResult.Success(_mapper.Map<IEnumerable<OpenIdUserConnectorDTO>>(result));
    }

    public async Task<IOperationResult<OpenIdUserConnectorDTO>> GetConnectorByIdAsync(int id, CancellationToken cToken = default)
    {
        // Looks up by the connector's Id, not the settings row's Id; NotFound when that connector
        // has no OpenId settings.
        var setting = await _dbContext.OpenIdUserConnectorSettings.Include(x => x.Connector)
            .Where(x => x.Connector.Id == id).FirstOrDefaultAsync(cToken);

        return setting == null
            ? OperationResult.NotFound<OpenIdUserConnectorDTO>()
            : OperationResult.Success(_mapper.Map<OpenIdUserConnectorDTO>(setting));
    }

    /// <summary>
    /// Returns ids of users referenced by connector id that have no reference to any other
    /// connector; DeleteConnectorAsync deletes exactly these users. Example: users A and B in
    /// connector 5, B also in connector 7, so id 5 returns only A.
    /// </summary>
    private string[] GetNotDuplicatedUserIdsInConnector(int id)
    {
        var usersQuery = _dbContext.UserConnectorReferences
            .Where(x=>x.Connector.Id == id)
            .Select(x=>x.UserId)
            .Distinct();
        var duplicatedUsersQuery = _dbContext.UserConnectorReferences
            .Where(x => x.Connector.Id != id && usersQuery.Contains(x.UserId))
            .Select(x => x.UserId);
        // Runs the set difference as one composed query, synchronously because of ToArray.
        var notDuplicatedUsers = usersQuery.Except(duplicatedUsersQuery).ToArray();
        
        return notDuplicatedUsers;
    }
    
    public async Task<IOperationResult<OpenIdUserConnectorDTO>> GetUserConnectorByUserIdAsync(string userId, CancellationToken cToken = default)
    {
        try
        {
            // Picks the first enabled connector referenced by the user, with no ordering, so with
            // several links the choice is left to the database; no match yields the int default 0.
            var findId = await _dbContext.UserConnectorReferences.Include(x=>x.Connector)
                .Where(x=>x.Connector.IsEnabled && x.UserId == userId)
                .Select(x=>x.Connector.Id)
                .FirstOrDefaultAsync(cToken);
            
            if (findId <= 0)
                return OperationResult.NotFound<OpenIdUserConnectorDTO>();
            
            // The connector found here is not filtered by type, so a non-OpenId connector has no
            // settings row and gives NotFound.
            var setting = await _dbContext.OpenIdUserConnectorSettings
                .Include(x => x.Connector)
                .Where(x => x.Connector.Id == findId)
                .FirstOrDefaultAsync(cToken);

            return setting == null
                ? OperationResult.NotFound<OpenIdUserConnectorDTO>()
                : OperationResult.Success(_mapper.Map<OpenIdUserConnectorDTO>(setting));
        }
        catch (Exception ex)
        {
            return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
        }
    }

    public async Task<IOperationResult<OpenIdUserConnectorDTO>> CreateConnectorAsync(OpenIdUserConnectorDTO value, CancellationToken cToken = default)
    {
        // Checks name uniqueness against connectors of every type, before the key check, so a name
        // clash is reported even when the key also clashes.
        if (await _dbContext.UserConnectors.AnyAsync(x => x.Name.Equals(value.Connector.Name), cToken))
            return OperationResult.Error<OpenIdUserConnectorDTO>(new UserConnectorDuplicateException());

        // Checks key uniqueness only among OpenId settings rows.
        if (await _dbContext.OpenIdUserConnectorSettings.AnyAsync(x => x.Key.Equals(value.Key), cToken))
            return OperationResult.Error<OpenIdUserConnectorDTO>(new UserConnectorKeyDuplicateException());

        OpenIdUserConnectorSetting result;
        try
        {
            // Allows at most one OpenId connector with UseForceRedirect; a second one is refused
            // with a plain Exception error.
            if (value.UseForceRedirect)
                if (_dbContext.OpenIdUserConnectorSettings.Any(a => a.UseForceRedirect))
                    return OperationResult.Error<OpenIdUserConnectorDTO>(
                        new Exception("Other Open ID connector uses forced redirect"));
            
            
            var ent = _mapper.Map<OpenIdUserConnectorSetting>(value);
            // Sets the creation time in UTC on the connector after mapping, overriding the DTO;
            // GetConnectorsPageAsync orders pages by this value.
            ent.Connector.DateCreated = DateTime.UtcNow;
            // Tracks the settings row with its connector graph; mapping back after the save lets
            // the returned DTO carry the database-generated keys.
            result = _dbContext.OpenIdUserConnectorSettings.Add(ent).Entity;

            await _dbContext.SaveChangesAsync(cToken);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
        }

        return OperationResult.Success(_mapper.Map<OpenIdUserConnectorDTO>(result));
    }

    public async Task<IOperationResult<OpenIdUserConnectorDTO>> UpdateConnectorAsync(int id, OpenIdUserConnectorDTO value, CancellationToken cToken = default)
    {
        try
        {
            // Compares id here with the settings row's own Id, whereas the lookups and the delete
            // take the connector's Id.
            if (await _dbContext.OpenIdUserConnectorSettings.AnyAsync(x => !x.Id.Equals(id) && x.Key.Equals(value.Key), cToken))
                return OperationResult.Error<OpenIdUserConnectorDTO>(new UserConnectorKeyDuplicateException());

            try
            {
                if (value.UseForceRedirect)
                    if (_dbContext.OpenIdUserConnectorSettings.Any(a => a.UseForceRedirect))
                        return OperationResult.Error<OpenIdUserConnectorDTO>(
                            new Exception("Other Open ID connector uses forced redirect"));
                
                
                // Update attaches the mapped graph as modified by its keys, so the rows changed
                // are chosen by the DTO's own keys and all mapped columns are overwritten; the id
                // argument is not applied to the entity.
                var ent = _mapper.Map<OpenIdUserConnectorSetting>(value);
                var result = _dbContext.OpenIdUserConnectorSettings.Update(ent).Entity;

                await _dbContext.SaveChangesAsync(cToken);

                return OperationResult.Success(_mapper.Map<OpenIdUserConnectorDTO>(result));
            }
            catch (Exception ex)
            {
                return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
        }
    }

    public async Task<IOperationResult> DeleteConnectorAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            
            // Finds the settings by the connector's Id; without it nothing is removed and NotFound
            // is returned.
            var connectorSettings = await _dbContext.OpenIdUserConnectorSettings.Include(x=>x.Connector)
                .Where(x => x.Connector.Id == id).FirstOrDefaultAsync(cToken);
            if (connectorSettings == null)
                return OperationResult.NotFound();

            // Computes the exclusive users before anything is staged for removal, so the result
            // reflects the current references.
            var notDuplicatedUserIds = GetNotDuplicatedUserIdsInConnector(id);
            
            foreach (var userId in notDuplicatedUserIds)
            {
                // The cancellation token is not passed here; personal directories below are
                // removed by owner id even when no user record is found.
                var user = await _userManager.FindByIdAsync(userId);
            
                // Stages the removal on the context; it is persisted by the final
                // SaveChangesAsync.
                var userDirectories = await _dbContext.Directories
                    .Where(d => d.DirectoryType == DirectoryType.Personal && d.OwnerId == userId)
                    .ToListAsync(cToken);
                if(userDirectories.Count > 0)
                    _dbContext.RemoveRange(userDirectories);
            
                if(user is not null)
                {
                    // Audits and notifies before DeleteAsync while the user still exists; the
                    // IdentityResult of DeleteAsync is not inspected.
                    _auditService.AddUserAuditLogs(user, ChangeType.Deleted);
                    await _userMediator.Notify(user, ChangeType.Deleted, cancellationToken: cToken);
            
                    await _userManager.DeleteAsync(user);
                }
            }

            // Removes this connector's user references only when at least one exclusive user was
            // found; otherwise this step is skipped.
            if (!notDuplicatedUserIds.IsNullOrEmpty())
            {
                var userConnectorReferences = _dbContext.UserConnectorReferences.Include(x => x.Connector)
                    .Where(x => x.Connector.Id == connectorSettings.Connector.Id);
                _dbContext.UserConnectorReferences.RemoveRange(userConnectorReferences);
            }
            
            // Stages both the settings row and its connector row, then one save persists them with
            // the staged directory and reference removals.
            _dbContext.OpenIdUserConnectorSettings.Remove(connectorSettings);
            _dbContext.UserConnectors.Remove(connectorSettings.Connector);

            await _dbContext.SaveChangesAsync(cToken);
            
            return OperationResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned as Abort rather than Error.
            return OperationResult.Abort<OpenIdUserConnectorDTO>();
        }
        catch (Exception ex)
        {
            return OperationResult.Error<OpenIdUserConnectorDTO>(ex);
        }
    }

    public Task<bool> IsUserConnectorReferencesExistsAsync(string userId, int connectorId, CancellationToken cToken = default)
    {
        // Compares user ids ignoring case and requires the link to point at the given connector
        // id.
        return _dbContext.UserConnectorReferences.AnyAsync(x =>
                x.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase) &&
                x.Connector.Id == connectorId,
            cToken);
    }
    

    public async Task<IOperationResult<bool>> AddUserConnectorReferenceByUserIdAsync(string userId, int connectorId, bool afterSaveChanges = true, CancellationToken cToken = default)
    {
        // Treats an existing link as an error, unlike the group variant, which returns
        // Success(false).
        var isUserReferenceExist = await IsUserConnectorReferencesExistsAsync(userId, connectorId, cToken: cToken);
        if(isUserReferenceExist)
            return OperationResult.Error<bool>(new UserConnectorReferenceExistsException());
        
        
        // Accepts a connector of any type, as long as the id exists.
        var connector = await _dbContext.UserConnectors.FirstOrDefaultAsync(x => x.Id == connectorId, cToken);
        if(connector is null)
            return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException($"Connector with id {connectorId} not found"));

        // Id 0 leaves key generation to the database; the tracked connector instance is attached,
        // so no new connector row is created.
        var addResult = await _dbContext.UserConnectorReferences.AddAsync(
            new UserConnectorReference()
            {
                Id = 0,
                UserId = userId,
                Connector = connector
            }, cToken);
        
        // Passing false lets a caller stage several references and save them together; this method
        // has no try/catch, so save failures propagate.
        if(afterSaveChanges)
            await _dbContext.SaveChangesAsync(cToken);
        
        return OperationResult.Success(true);
    }

    /// <summary>
    /// Links a group to a connector unless the link exists; true when a link was added.
    /// </summary>
    public async Task<IOperationResult<bool>> AddUserGroupConnectorReferenceAsync(int groupId, int connectorId, CancellationToken cToken = default)
    {
        try
        {
            // An existing link is reported as Success(false), so repeated calls are harmless.
            if (await _dbContext.GroupConnectorReferences.AnyAsync(x => x.GroupId == groupId && x.UserConnectorId == connectorId, cToken))
            {
                return OperationResult.Success(false);
            }

            if (!await _dbContext.UserConnectors.AnyAsync(x => x.Id == connectorId, cToken))
            {
                return OperationResult.Error<bool>(new UserConnectorReferenceNotFoundConnectorException($"Connector with id {connectorId} not found"));
            }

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

   
    public async Task<IOperationResult<ZaldeTec.Core.Query.PagedList<OpenIdUserConnectorDTO>>> GetConnectorsPageAsync(IQueryPaging paging = null, IQueryFilter filter = null,
        IEnumerable<IQueryOrdering> sort = null, IQuerySearchFilter search = null, CancellationToken cToken = default)
    {
        try
        {
            // Orders newest connectors first, then projects to the query model so filtering,
            // search and ordering operate on that model's properties before paging.
            var result =  await _dbContext.OpenIdUserConnectorSettings
                .Include(x=>x.Connector)
                .OrderByDescending(x => x.Connector.DateCreated)
                .ProjectTo<OpenIdConnectorQueryModel>(_mapper.ConfigurationProvider)
                .ApplyFilter(filter as IQueryFilter<OpenIdConnectorQueryModel>)
                .ApplySearchFilter(search as IQuerySearchFilter<OpenIdConnectorQueryModel>, true)
                .ApplyOrdering(sort?.OfType<IQueryOrdering<OpenIdConnectorQueryModel>>())
                .ToPagedListAsync(paging, cToken);

            // Maps the paged list item by item to DTOs.
            return OperationResult.Success(result.Map<OpenIdConnectorQueryModel, OpenIdUserConnectorDTO>(_mapper));
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<ZaldeTec.Core.Query.PagedList<OpenIdUserConnectorDTO>>();
        }
        catch (Exception ex)
        {
            return OperationResult.Error<ZaldeTec.Core.Query.PagedList<OpenIdUserConnectorDTO>>(ex);
        }
    }
    
    public async Task<IOperationResult> CheckConnectionAsync(OpenIdUserConnectorDTO settings, CancellationToken cToken = default)
    {
        try
        {
            // Sends only the Url; the returned pair's Key is the success flag and its Value the
            // failure message.
            var connectionResult = await _openIdProvider.CheckConnection(settings.Url, cToken);

            if (connectionResult.Key)
                return OperationResult.Success();

            return OperationResult.Error(new UserConnectorConnectionFailedException(connectionResult.Value));
        }
        catch (Exception e)
        {
            // Wraps thrown exceptions in the same exception type as a reported failure, keeping
            // the message and inner exception, so callers handle one type.
            return OperationResult.Error(new UserConnectorConnectionFailedException(e.Message, e));
        }
    }

    public Task<bool> IsAnyLazyConnectorEnabledAsync(CancellationToken cToken = default)
    {
        // Returns a faulted task instead of throwing, so the NotSupportedException appears only
        // when the caller awaits it.
        return Task.FromException<bool>(new NotSupportedException());
    }
}
