/*
 * Reads, creates, updates and deletes user groups through the Entity Framework context, and wraps
 * every outcome in an operation result instead of throwing. The read paths first project groups to
 * UserGroupDto and then attach connectors in a second step. That step runs per group through
 * SetConnectorDataAsync, or for many groups at once through BulkSetConnectorDataAsync, which
 * groups the join rows by group id. Updates and deletes look up the users related to the group and
 * pass them to the user mediator. Deletion first replaces the group's name in filter values of
 * security, admin, license, restriction and email report rules with DELETED_GROUP. All of these
 * staged edits are committed by the same save that removes the group.
 */
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

/// <summary>
/// User group service.
/// </summary>
public sealed class UserGroupService : IUserGroupService<UserGroupDto>
{
    /// <summary>
    /// Name used to mark security rule filter references that were removed with a deleted group.
    /// </summary>
    public const string DELETED_GROUP = "{{<<DELETED>>}}";

    /// <summary>
    /// Used by the query and write methods. The deletion helpers only stage entity updates on it,
    /// so their changes are written only when DeleteUserGroupAsync calls SaveChangesAsync.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Supplies the configuration for ProjectTo projections inside queries and also maps between
    /// Group and UserGroupDto in memory.
    /// </summary>
    private readonly IMapper              _mapper;
    /// <summary>
    /// Turns the user ids found in group relationships into user objects for
    /// NotifiUserMediatorAsync.
    /// </summary>
    private readonly IUsersService        _usersService;
    /// <summary>
    /// Receives those users together with a change type, after a group update and before a group
    /// delete.
    /// </summary>
    private readonly IUserMediator        _userMediator;

    /// <summary>
    /// User group service constructor.
    /// </summary>
    public UserGroupService(ZaldeTecDatabaseContext db, IMapper mapper, IUsersService usersService,
                            IUserMediator userMediator)
    {
        _db           = db;
        _mapper       = mapper;
        _usersService = usersService;
        _userMediator = userMediator;
    }

    /// <summary>
    /// Load and bind user group connectors.
    /// </summary>
    /// <param name="group">User group model.</param>
    /// <param name="cToken">Cancellation token.</param>
    private async Task SetConnectorDataAsync(UserGroupDto group, CancellationToken cToken = default)
    {
        // Joins the group's connector references to their connectors and projects each one into a
        // ConnectorDto without tracking. A group with no references yields an empty array.
        ConnectorDto[] connectors = await (from gcr in _db.GroupConnectorReferences.Include(gcr => gcr.UserConnector)
                                               .AsNoTracking()
                                           where gcr.GroupId == @group.Id
                                           select new ConnectorDto
                                                  {
                                                      Id   = gcr.UserConnector.Id,
                                                      Name = gcr.UserConnector.Name,
                                                      Type = gcr.UserConnector.Type
                                                  }
                            ).ToArrayAsync(cToken);

        // AddRange appends, so any connectors already in the list stay in it.
        group.Connectors.AddRange(connectors);
    }

    /// <summary>
    /// Bulk load and bind user group connectors.
    /// </summary>
    /// <param name="groups">User groups collection.</param>
    /// <param name="cToken">Cancellation token.</param>
    private async Task BulkSetConnectorDataAsync(List<UserGroupDto> groups, CancellationToken cToken = default)
    {
        // Ids are collected once so that Contains becomes a single set condition in the query. The
        // whole list then costs one reference query instead of one per group.
        var groupIds = groups.Select(g => g.Id).ToList();

        // The query projects, so the connector columns are read through the projection's join.
        var joinedData = await _db.GroupConnectorReferences.Include(gcr => gcr.UserConnector)
                                  .AsNoTracking()
                                  .Where(gcr => groupIds.Contains(gcr.GroupId))
                                  .Select(gcr => new
                                                 {
                                                     gcr.GroupId,
                                                     Connector = new ConnectorDto
                                                                 {
                                                                     Id   = gcr.UserConnector.Id,
                                                                     Name = gcr.UserConnector.Name,
                                                                     Type = gcr.UserConnector.Type
                                                                 }
                                                 })
                                  .ToListAsync(cToken);

        // Groups the flat join rows in memory by group id. For example, rows (1,a), (1,b) and
        // (3,c) give {1:[a,b], 3:[c]}.
        var connectorsDictionary = joinedData
                                   .GroupBy(c => c.GroupId)
                                   .ToDictionary(c => c.Key, c => c.Select(item => item.Connector).ToList());

        foreach (UserGroupDto group in groups)
        {
            // A group without references has no key in the dictionary, so in the example above
            // group 2 gets nothing appended.
            if (connectorsDictionary.TryGetValue(group.Id, out var connectors))
            {
                group.Connectors.AddRange(connectors);
            }
        }
    }

    /// <summary>
    /// Load and bind user group connectors.
    /// </summary>
    /// <param name="group">User group model.</param>
    /// <param name="cToken">Cancellation token.</param>
    private async Task<IOperationResult<UserGroupDto>> SetConnectorDataWithResultAsync(UserGroupDto group,
        CancellationToken cToken = default)
    {
        // Wraps the per-group load so that single-group readers can return its result directly.
        await SetConnectorDataAsync(group, cToken);

        return OperationResult.Success(group);
    }

    /// <summary>
    ///  Load and bind user groups connectors.
    /// </summary>
    /// <param name="groupsData">User groups collection.</param>
    /// <param name="cToken">Cancellation token.</param>
    private async Task<IOperationResult<List<UserGroupDto>>> SetConnectorDataByListAsync(
        List<UserGroupDto> groupsData, CancellationToken cToken = default)
    {
        // Same wrapping for lists, built on the single bulk query.
        await BulkSetConnectorDataAsync(groupsData, cToken);

        return OperationResult.Success(groupsData);
    }

    /// <summary>
    /// Initialization user groups.
    /// </summary>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetAllUserGroupsAsync(
        CancellationToken cToken = default)
    {
        // Cancellation becomes an Abort result and any other exception becomes an Error result.
        // Every public method here follows this pattern.
        try
        {
            // Sorted by name and untracked. Connectors are filled by the follow-up bulk query, so
            // the method runs two queries whatever the group count.
            List<UserGroupDto> data = await _db.Groups
                                               .OrderBy(o => o.Name)
                                               .AsNoTracking().ProjectTo<UserGroupDto>(
                                                    _mapper.ConfigurationProvider)
                                               .ToListAsync(cToken);

            return await SetConnectorDataByListAsync(data, cToken);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
        catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
    }

    /// <summary>
    ///  Initialization user groups by paging
    /// </summary>
    /// <param name="request">Full request.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<PagedList<UserGroupDto>>> GetUserGroupPageAsync(
        IFullRequest<UserGroupDto> request, CancellationToken cToken = default)
    {
        // The query below works as a left join. DefaultIfEmpty gives a group without references
        // one row with a null connector, and the Where(c != null) step drops that row, so the
        // group still appears with no connectors. Example: group A with connectors X and Y yields
        // rows (A,X) and (A,Y), grouped into one dto with two connectors. Group B with none yields
        // (B,null) and one dto with zero connectors.
        try
        {
            // Required because we are retrieving Groups from GroupConnectorReferences, otherwise there will be duplicates created
            // if there are multiple connectors per group.
            List<UserGroupDto> data = await _db.Groups
                                               .OrderByDescending(o => o.DateCreated)
                                               .AsNoTracking()
                                               .SelectMany(g => _db.GroupConnectorReferences
                                                                   .Where(r => r.Group.Id == g.Id)
                                                                   .DefaultIfEmpty()
                                                                   .Select(x => x.UserConnector),
                                                           (group, connector) => new
                                                                                 {
                                                                                     group,
                                                                                     connector
                                                                                 })
                                               .OrderBy(x => x.group.Name)
                                               .GroupBy(x => x.group, x => x.connector)
                                               .Select(gr => new UserGroupDto
                                                             {
                                                                 Id                 = gr.Key.Id,
                                                                 Name               = gr.Key.Name,
                                                                 ActiveDirectorySid = gr.Key.ActiveDirectorySid,
                                                                 Description        = gr.Key.Description,
                                                                 Connectors = gr
                                                                     .Where(c => c != null)
                                                                     .Select(c => new ConnectorDto
                                                                                  {
                                                                                      Id   = c.Id,
                                                                                      Name = c.Name,
                                                                                      Type = c.Type
                                                                                  })
                                                                     .ToList(),
                                                                 DateCreated = gr.Key.DateCreated
                                                             })
                                               .ToListAsync(cToken);

            // Filtering, search, ordering and paging from the request run in memory over the fully
            // loaded list through AsQueryable, so every group is read before the page is cut. The
            // descending DateCreated ordering is applied before the request's own filter and
            // ordering steps.
            return OperationResult.Success(data
                                            .AsQueryable()
                                            .OrderByDescending(x => x.DateCreated, OrderMode.Descending)
                                            .ApplyFilter(request)
                                            .ApplySearchFilter(request, true)
                                            .ApplyOrdering(request)
                                            .ToPagedList(request));
        }
        catch (OperationCanceledException) { return OperationResult.Abort<PagedList<UserGroupDto>>(); }
        catch (Exception e) { return OperationResult.Error<PagedList<UserGroupDto>>(e); }
    }

    /// <summary>
    /// Load user group by id.
    /// </summary>
    /// <param name="id">User group id.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<UserGroupDto>> GetUserGroupByIdAsync(int id,
        CancellationToken cToken = default)
    {
        try
        {
            // Projects the matching row to a dto. An unknown id ends in NotFound before any
            // connector query runs.
            UserGroupDto? data = await _db.Groups.Where(g => g.Id == id)
                                          .ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
                                          .FirstOrDefaultAsync(cToken);

            if (data is null) { return OperationResult.NotFound<UserGroupDto>(); }

            return await SetConnectorDataWithResultAsync(data, cToken);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
        catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
    }

    /// <summary>
    /// Load user groups by ids.
    /// </summary>
    /// <param name="groupIds">User group identificators.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupByIdsAsync(
        IEnumerable<int> groupIds, CancellationToken cToken = default)
    {
        try
        {
            // Ids that match no group are skipped. NotFound is returned only when none of them
            // match, so for ids [1, 99] with only group 1 existing, the result holds one group.
            List<UserGroupDto> data = await _db.Groups.OrderBy(o => o.Name)
                                               .Where(g => groupIds.Contains(g.Id))
                                               .ProjectTo<UserGroupDto>(
                                                    _mapper.ConfigurationProvider)
                                               .ToListAsync(cToken);

            if (!data.Any()) { return OperationResult.NotFound<IEnumerable<UserGroupDto>>(); }

            return await SetConnectorDataByListAsync(data, cToken);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
        catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
    }

    /// <summary>
    /// Load group by name
    /// </summary>
    /// <param name="name">Role name</param>
    /// <param name="cToken">Cancellation token</param>
    public async Task<IOperationResult<UserGroupDto>> GetUserGroupsByNameAsync(
        string name, CancellationToken cToken = default)
    {
        try
        {
            // A null or empty name returns NotFound without touching the database.
            if (string.IsNullOrEmpty(name)) { return OperationResult.NotFound<UserGroupDto>(); }

            // Both sides are lower-cased, so matching ignores case. If stored names differ only by
            // case, whichever matching row the database returns first is used.
            UserGroupDto? data = await _db.Groups
                                          .Where(g => g.Name.ToLower() == name.ToLower())
                                          .ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
                                          .FirstOrDefaultAsync(cToken);

            if (data is null) { return OperationResult.NotFound<UserGroupDto>(); }

            return await SetConnectorDataWithResultAsync(data, cToken);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
        catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
    }

    /// <summary>
    /// Load group by names
    /// </summary>
    /// <param name="groupsNames">Role name</param>
    /// <param name="cToken">Cancellation token</param>
    public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupsByNamesAsync(
        IEnumerable<string> groupsNames, CancellationToken cToken = default)
    {
        try
        {
            // The lower-cased sequence is evaluated when the query is translated, so the
            // comparison below ignores case on both sides.
            IEnumerable<string> gNames = groupsNames.Select(n => n.ToLower());
            List<Group>         gsData = await _db.Groups
                                              .Where(g => gNames.Contains(g.Name.ToLower()))
                                              .ToListAsync(cToken);

            // Requires exactly one group per input name. An unmatched name, or a name repeated in
            // the input, makes the counts differ and the whole call returns NotFound. For
            // ["Sales", "sales"] only one row matches, so 1 is compared with 2.
            if (gsData.Count() != groupsNames.Count()) { return OperationResult.NotFound<IEnumerable<UserGroupDto>>(); }

            List<UserGroupDto> groups = new();

            // Connectors are loaded with one reference query per group, unlike the bulk path used
            // by the other list readers.
            foreach (Group targetGroup in gsData)
            {
                UserGroupDto mappedGroup =
                    _mapper.Map<Group, UserGroupDto>(targetGroup);

                // Each reference is loaded with its group and connector, then reduced to a
                // ConnectorDto in memory.
                List<GroupConnectorReference> grcRes = await _db.GroupConnectorReferences
                                                                .Include(grc => grc.Group)
                                                                .Include(grc => grc.UserConnector)
                                                                .Where(gcr =>
                                                                           gcr.Group.Id ==
                                                                           targetGroup.Id)
                                                                .ToListAsync();

                mappedGroup.Connectors.AddRange(grcRes.Select(x => new ConnectorDto
                                                                   {
                                                                       Id = x.UserConnector.Id,
                                                                       Name =
                                                                           x.UserConnector.Name,
                                                                       Type =
                                                                           x.UserConnector.Type
                                                                   })
                                                      .ToList());

                groups.Add(mappedGroup);
            }

            // The list keeps the order in which the database returned the groups, because the
            // group query sets no ordering.
            return OperationResult.Success(groups);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
        catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
    }

    /// <summary>
    /// Load group by pid
    /// </summary>
    /// <param name="sidName">Active directory group sid</param>
    /// <param name="cToken">Cancellation token</param>
    public async Task<IOperationResult<UserGroupDto>> GetUserGroupBySidNameAsync(
        string sidName, CancellationToken cToken = default)
    {
        try
        {
            // A null or empty value returns NotFound without a query.
            if (string.IsNullOrEmpty(sidName)) { return OperationResult.NotFound<UserGroupDto>(); }

            // Matches the given value case-insensitively against the group Name column and
            // projects the first matching row.
            UserGroupDto? groupData = await _db.Groups
                                               .Where(g => g.Name.ToLower() ==
                                                           sidName.ToLower())
                                               .ProjectTo<UserGroupDto>(
                                                    _mapper.ConfigurationProvider)
                                               .FirstOrDefaultAsync(cToken);

            if (groupData is null) { return OperationResult.NotFound<UserGroupDto>(); }

            // bind connectors data 
            return await SetConnectorDataWithResultAsync(groupData, cToken);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
        catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
    }

    /// <summary>
    /// Load group by name
    /// </summary>
    /// <param name="sidNames">Active directory groups sid query</param>
    /// <param name="cToken">Cancellation token</param>
    public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupsBySidNamesAsync(
        IEnumerable<string> sidNames, CancellationToken cToken = default)
    {
        try
        {
            // Normalises the input: null gives an empty list, blank entries are dropped, and the
            // rest are lower-cased invariantly and de-duplicated. For example, ["Ab", "ab", " "]
            // becomes ["ab"].
            var groupNames = sidNames?.Where(s => !string.IsNullOrWhiteSpace(s))
                                      .Select(s => s.ToLowerInvariant())
                                      .Distinct()
                                      .ToList() ?? [];

            // With nothing left to match, NotFound is returned and no query runs.
            if (groupNames.Count == 0)
            {
                return OperationResult.NotFound<IEnumerable<UserGroupDto>>();
            }

            // Groups without a SID are excluded. Stored SIDs are lower-cased inside the query so
            // they compare against the normalised input.
            List<Group> groupsData = await _db.Groups.AsNoTracking()
                                              .Where(g => g.ActiveDirectorySid != null &&
                                                          groupNames.Contains(g.ActiveDirectorySid
                                                                               .ToLower()))
                                              .ToListAsync(cToken);

            // Each distinct requested SID must map to exactly one group. A missing SID, or two
            // groups sharing one SID, changes the count and the call returns NotFound.
            if (groupsData.Count != groupNames.Count)
            {
                return OperationResult.NotFound<IEnumerable<UserGroupDto>>();
            }

            var groupIds = groupsData.Select(g => g.Id).ToList();

            // Fetches the connectors of all matched groups in one query and groups them by group
            // id into a dictionary on the database side of the call.
            var connectorsLookup = await _db.GroupConnectorReferences.AsNoTracking()
                                            .Where(reference =>
                                                       groupIds.Contains(reference.GroupId))
                                            .Select(reference => new
                                                       {
                                                           reference.GroupId,
                                                           Connector = new ConnectorDto
                                                           {
                                                               Id = reference.UserConnector.Id,
                                                               Name =
                                                                   reference.UserConnector.Name,
                                                               Type =
                                                                   reference.UserConnector.Type
                                                           }
                                                       })
                                            .GroupBy(item => item.GroupId)
                                            .ToDictionaryAsync(group => group.Key,
                                                               group => group
                                                                        .Select(item => item.Connector)
                                                                        .ToList(),
                                                               cToken);

            // Each untracked group entity is mapped in memory and given its looked-up connectors.
            // Groups absent from the lookup get nothing appended.
            return OperationResult.Success<IEnumerable<UserGroupDto>>(groupsData.ConvertAll(
                group =>
                {
                    UserGroupDto mappedGroup = _mapper.Map<Group, UserGroupDto>(group);

                    if (connectorsLookup.TryGetValue(group.Id, out var connectors))
                    {
                        mappedGroup.Connectors.AddRange(connectors);
                    }

                    return mappedGroup;
                }));
        }
        catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
        catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
    }

    /// <summary>
    ///  Create new user group.
    /// </summary>
    /// <param name="group">Group data.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<UserGroupDto>> CreateUserGroupAsync(UserGroupDto group,
        CancellationToken cToken = default)
    {
        try
        {
            // The entity is built from the dto before validation. DateCreated is then set to the
            // current UTC time, overriding whatever the mapping produced.
            Group groupModel = _mapper.Map<UserGroupDto, Group>(group);
            groupModel.DateCreated = DateTime.UtcNow;

            // Name uniqueness uses plain equality evaluated by the database, so whether case
            // matters depends on the column collation.
            if (await _db.Groups.AnyAsync(t => t.Name == group.Name, cancellationToken: default))
            {
                return OperationResult.Error<UserGroupDto>(new
                    GroupWithNameAlreadyExistsException());
            }

            // Connector references are created only when the dto carries an ActiveDirectorySid.
            // For a group without one, its Connectors list is not stored.
            if (group.ActiveDirectorySid is not null)
            {
                List<GroupConnectorReference> references = [];

                foreach (ConnectorDto connector in group.Connectors)
                {
                    // Each connector id is checked with its own query. The first unknown id ends
                    // the call with NotFound, and since neither the references nor the group have
                    // been added to the context yet, nothing is saved.
                    UserConnector? userConnector =
                        await _db.UserConnectors.FirstOrDefaultAsync(x => x.Id == connector.Id,
                            cToken);

                    if (userConnector is null)
                    {
                        return OperationResult.NotFound<UserGroupDto>(
                            new UserConnectorNotFoundException());
                    }

                    // The reference points at the unsaved group entity, so the database-generated
                    // group id is filled in when both are inserted by the same SaveChangesAsync.
                    GroupConnectorReference currentReference = new()
                                                               {
                                                                   UserConnector = userConnector,
                                                                   Group = groupModel
                                                               };

                    references.Add(currentReference);
                }

                _db.GroupConnectorReferences.AddRange(references);
            }

            _db.Groups.Add(groupModel);

            await _db.SaveChangesAsync(cToken);
            // The saved entity is mapped back and its connectors are re-read from the database, so
            // the result shows what was actually stored.
            return await SetConnectorDataWithResultAsync(_mapper.Map<Group, UserGroupDto>(groupModel),
                cToken);
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<UserGroupDto>();
        }
        catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
    }

    /// <summary>
    /// Update user group.
    /// </summary>
    /// <param name="id">Group id.</param>
    /// <param name="group">New group data.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<UserGroupDto>> UpdateUserGroupAsync(int id, UserGroupDto group,
        CancellationToken cToken = default)
    {
        try
        {
            // Loaded with the default query behaviour so that mapping onto it and the later Update
            // call persist the new values.
            Group? existing = await _db.Groups.FirstOrDefaultAsync(g => g.Id == id,
                cToken);

            // The duplicate-name check excludes the group's own id, so keeping the current name
            // passes. It runs before the existence check, so an unknown id combined with a taken
            // name reports the name conflict.
            if (await _db.Groups.AnyAsync(t => t.Name == group.Name && t.Id != id, cancellationToken: default))
            {
                return OperationResult.Error<UserGroupDto>(new
                    GroupWithNameAlreadyExistsException());
            }

            if (existing is null) { return OperationResult.NotFound<UserGroupDto>(); }

            // Copies the dto's mapped members onto the loaded entity in place.
            _mapper.Map(group, existing);

            // Kept as an unexecuted query. Each Any call below and the final projection send their
            // own query, and the last one runs after SaveChangesAsync, so it sees the references
            // added here.
            var groupConnectors = _db.GroupConnectorReferences
                                     .Include(grc => grc.Group)
                                     .Include(grc => grc.UserConnector)
                                     .Where(gcr => gcr.Group.Id == existing.Id);

            foreach (ConnectorDto connector in group.Connectors)
            {
                // Only connectors not yet linked to the group get a new reference. References
                // missing from the dto are left in place.
                if (!groupConnectors.Any(x => x.Group.Id == id &&
                                              x.UserConnector.Id == connector.Id))
                {
                    UserConnector? userConnector =
                        await _db.UserConnectors.FirstOrDefaultAsync(x => x.Id == connector.Id);

                    // An unknown connector id returns NotFound before SaveChangesAsync, so the
                    // field changes and any references staged earlier in the loop are not saved by
                    // this call.
                    if (userConnector is null)
                    {
                        return OperationResult.NotFound<UserGroupDto>(
                            new UserConnectorNotFoundException());
                    }

                    GroupConnectorReference currentReference = new()
                                                               {
                                                                   UserConnector = userConnector,
                                                                   Group = existing
                                                               };

                    _db.GroupConnectorReferences.Add(currentReference);
                }
            }

            // Marks the group as modified. SaveChangesAsync then writes the group fields and the
            // new references together.
            _db.Groups.Update(existing);

            await _db.SaveChangesAsync(cToken);

            // Users are notified only after the save has completed.
            await NotifiUserMediatorAsync(existing, ChangeType.UPDATE);

            UserGroupDto result = _mapper.Map<Group, UserGroupDto>(existing);

            // Reuses the reference query, which now returns both the existing connectors and the
            // ones saved above.
            var connectors = await groupConnectors.Select(x => new ConnectorDto
                                                               {
                                                                   Id = x.UserConnector.Id,
                                                                   Name = x.UserConnector.Name,
                                                                   Type = x.UserConnector.Type
                                                               })
                                                  .ToListAsync(cToken);

            result.Connectors.AddRange(connectors);

            return OperationResult.Success(result);
        }
        catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
        catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
    }

    /// <summary>
    /// Notifi user mediator.
    /// </summary>
    /// <param name="existing">Changed user group.</param>
    /// <param name="changeType">Changed type.</param>
    private async Task NotifiUserMediatorAsync(Group existing, ChangeType changeType)
    {
        // Collects the ids of all users related to the group. With no relationships, the mediator
        // is still called with whatever the user service returns for an empty id array.
        string[] userIds = await _db.UserGroupRelationships.Where(e => e.GroupId == existing.Id)
                                    .Select(s => s.UserId).ToArrayAsync();

        List<Models.IdentityModel.ZaldeTecUser> users = await _usersService.GetUsersByIdsAsync(userIds);

        await _userMediator.Notify(users, changeType);
    }

    /// <summary>
    /// Delete user group.
    /// </summary>
    /// <param name="id">Group id.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task<IOperationResult<UserGroupDto>> DeleteUserGroupAsync(int id,
        CancellationToken cToken = default)
    {
        try
        {
            var group = await _db.Groups.FirstOrDefaultAsync(g => g.Id == id,
                cToken);

            if (group is null) { return OperationResult.NotFound<UserGroupDto>(); }

            // Notification runs first, while the group's user relationships still exist, and uses
            // the UPDATE change type.
            await NotifiUserMediatorAsync(group, ChangeType.UPDATE);

            // Replaces the group name in rule filters. These edits are only staged and are
            // committed by the same SaveChangesAsync that removes the group, so an exception
            // before that save leaves neither change written.
            await DeleteFromReferencesTableAsync(group.Name, cToken);

            var deletedEntity = _db.Groups.Remove(group);

            await _db.SaveChangesAsync(cToken);

            // Remove returns the entity entry, whose entity is mapped back so the caller receives
            // the deleted group's data.
            return OperationResult.Success(_mapper.Map<Group, UserGroupDto>(deletedEntity.Entity));
        }
        catch (OperationCanceledException)
        {
            return OperationResult.Abort<UserGroupDto>();
        }
        catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
    }

    /// <summary>
    /// Delete from tables that reference group by name
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="cToken">Cancellation token</param>
    private async Task DeleteFromReferencesTableAsync(string name, CancellationToken cToken = default)
    {
        // The five scans run one after another on the shared context, since a single EF context
        // does not support parallel operations.
        await DeleteFromRulesAsync(name, cToken);
        await DeleteFromLicenseRulesAsync(name, cToken);
        await DeleteFromRestrictionsAsync(name, cToken);
        await DeleteFromAdminRulesAsync(name, cToken);
        await DeleteFromReportsAsync(name, cToken);
    }

    /// <summary>
    /// Delete from SecurityRules table where UserGroup = name
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="cToken">Cancellation token</param>
    private async Task DeleteFromRulesAsync(string name, CancellationToken cToken = default)
    {
        // Streams every row of the table. Selecting rules by filter attribute happens in memory,
        // not in the database query.
        await foreach (var securityRule in _db.SecurityRules)
        {
            // Only rules with a filter on the UserGroup.Name attribute are touched. Every filter
            // of such a rule is then passed to RemoveGroup, which applies its own filter-type
            // check.
            if (securityRule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
            {
                foreach (var filter in securityRule.UserFilter)
                {
                    RemoveGroup(name, filter);
                }

                // Cancellation is checked once per affected rule, after its filters are edited and
                // before the rule is staged.
                cToken.CheckCancellationRequest();

                // Stages the whole rule as modified. Nothing is written until the caller saves.
                _db.Update(securityRule);
            }
        }
    }

    /// <summary>
    /// Delete from AdminSecurityRules table where UserGroup = name
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="cToken">Cancellation token</param>
    private async Task DeleteFromAdminRulesAsync(string name, CancellationToken cToken = default)
    {
        // Same scan and rewrite as DeleteFromRulesAsync, applied to admin security rules.
        await foreach (var securityRule in _db.AdminSecurityRules)
        {
            if (securityRule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
            {
                foreach (var filter in securityRule.UserFilter)
                {
                    RemoveGroup(name, filter);
                }

                cToken.CheckCancellationRequest();

                _db.Update(securityRule);
            }
        }
    }

    /// <summary>
    /// Delete from LicenseRules table where UserGroup = name
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="cToken">Cancellation token</param>
    private async Task DeleteFromLicenseRulesAsync(string name, CancellationToken cToken = default)
    {
        // Same scan and rewrite, applied to license rules.
        await foreach (var securityRule in _db.LicenseRules)
        {
            if (securityRule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
            {
                foreach (var filter in securityRule.UserFilter)
                {
                    RemoveGroup(name, filter);
                }

                cToken.CheckCancellationRequest();

                _db.Update(securityRule);
            }
        }
    }

    /// <summary>
    /// Delete from Restrictions table where UserGroup = name
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="cToken">Cancellation token</param>
    private async Task DeleteFromRestrictionsAsync(string name, CancellationToken cToken = default)
    {
        // Same scan and rewrite, applied to restrictions.
        await foreach (var securityRule in _db.Restrictions)
        {
            if (securityRule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
            {
                foreach (var filter in securityRule.UserFilter)
                {
                    RemoveGroup(name, filter);
                }

                cToken.CheckCancellationRequest();

                _db.Update(securityRule);
            }
        }
    }

    /// <summary>
    /// Delete from Reports table where UserGroup = name
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="cToken">Cancellation token</param>
    private async Task DeleteFromReportsAsync(string name, CancellationToken cToken = default)
    {
        // Email reports have the same UserFilter structure, so the same per-filter rewrite applies
        // to them.
        await foreach (var securityRule in _db.EmailReports)
        {
            if (securityRule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
            {
                foreach (var filter in securityRule.UserFilter)
                {
                    RemoveGroup(name, filter);
                }

                cToken.CheckCancellationRequest();

                _db.Update(securityRule);
            }
        }
    }

    /// <summary>
    /// Remove group from filter references if it FilterType is Group (mark as deleted)
    /// </summary>
    /// <param name="name">Group name</param>
    /// <param name="filter">Filter object</param>
    private static void RemoveGroup(string name, SecurityFilter filter)
    {
        // Only the two dropdown group filter types are changed, and a value must equal the group
        // name exactly, including case.
        if ((filter.FilterType == FilterType.UserGroupDropdownMultiselect ||
             filter.FilterType == FilterType.UserGroupDropdownList) &&
            filter.Values.Contains(name))
        {
            // FindIndex returns the first match only, so if the name appears twice in Values, only
            // the first entry is replaced. For Values ["Admins", "Sales"] and name "Sales", index
            // 1 becomes DELETED_GROUP.
            var index = filter.Values.FindIndex(i => i == name);

            // Replacing the value instead of removing it keeps the list length and the positions
            // of the other values unchanged.
            filter.Values[index] = DELETED_GROUP;
        }
    }
}
