/*
 * Reads, creates, updates and deletes user groups, turning Group entities into UserGroupDto
 * objects and attaching each group's connectors from GroupConnectorReferences. Each public method
 * catches its own exceptions, so a cancellation becomes an Abort result and any other exception
 * becomes an Error result instead of being thrown. Most lookups load the groups first and then
 * fill in connectors with SetConnectorDataAsync or the batched BulkSetConnectorDataAsync, while
 * the page query builds connectors inside its own projection. Update and delete notify the user
 * mediator about the group's members. Delete also rewrites the group's name in the user filters of
 * rules, restrictions and email reports before it removes the group.
 */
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
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.UserGroup;

namespace ZaldeTec.Services;

public sealed class UserGroupService : IUserGroupService<UserGroupDto>
{
	/// <summary>
	/// One context is shared by every method, so the queries below run one after another and one
	/// SaveChangesAsync commits everything a method has staged.
	/// </summary>
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IMapper _mapper;
	private readonly IUsersService _usersService;
	/// <summary>
	/// Receives the members of a group when that group is updated or deleted, through
	/// NotifiUserMediatorAsync.
	/// </summary>
	private readonly IUserMediator _userMediator;
	private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
	public UserGroupService(ZaldeTecDatabaseContext db, IMapper mapper, IUsersService usersService, IUserMediator userMediator, ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
	{
		_db = db;
		_mapper = mapper;
		_usersService = usersService;
		_userMediator = userMediator;
		_traceEventsLogger = traceEventsLogger;
	}

	/// <summary>
	/// Appends this group's connectors to group.Connectors with one no-tracking query. It adds to
	/// the list as it already stands and never clears it, so calling it twice for one DTO lists
	/// each connector twice.
	/// </summary>
	private async Task SetConnectorDataAsync(UserGroupDto group, CancellationToken cToken = default)
	{
		var groupConnector = await _db.GroupConnectorReferences
			.AsNoTracking()
			.Include(gcr => gcr.UserConnector)
			.Where(gcr => gcr.GroupId == group.Id)
			.Select(gcr => new ConnectorDto
			{
				Id = gcr.UserConnector.Id,
				Name = gcr.UserConnector.Name,
				Type = gcr.UserConnector.Type
			})
			.ToListAsync(cToken);
		group.Connectors.AddRange(groupConnector);
	}
	
	/// <summary>
	/// Batched form of SetConnectorDataAsync: one query covers every group. For example, groups 1
	/// and 2 with references (1,A) and (1,B) give a lookup {1:[A,B]}, so group 1 gains A and B and
	/// group 2 is left as it was.
	/// </summary>
	private async Task BulkSetConnectorDataAsync(List<UserGroupDto> groups, CancellationToken cToken = default)
	{
		// The id list goes into Contains, which EF Core turns into an IN condition in SQL.
		var groupsIds = groups.Select(g => g.Id).ToList();
		var connectors = await _db.GroupConnectorReferences
			.AsNoTracking()
			.Include(gcr => gcr.UserConnector)
			.Where(gcr => groupsIds.Contains(gcr.GroupId))
			.Select(gcr => new
			{
				gcr.GroupId, 
				Connector = new ConnectorDto
				{
					Id = gcr.UserConnector.Id,
					Name = gcr.UserConnector.Name,
					Type = gcr.UserConnector.Type
				}
			})
			.ToListAsync(cToken);

		// Grouping in memory means each group's connectors are found with one dictionary lookup
		// and no rescan of the full result.
		var connectorsLookup = connectors
			.GroupBy(c => c.GroupId, c => c.Connector)
			.ToDictionary(c => c.Key, c => c.ToList());

		foreach (var group in groups)
		{
			// A group with no references has no key in the lookup, so its Connectors list is left
			// unchanged.
			if (connectorsLookup.TryGetValue(group.Id, out var groupConnectors))
			{
				group.Connectors.AddRange(groupConnectors);
			}
		}
	}

	/// <summary>
	/// Wraps the connector fill in a Success result so single-group lookups can return it directly.
	/// </summary>
	private async Task<OperationResult<UserGroupDto>> SetConnectorDataWithResultAsync(UserGroupDto group, CancellationToken cToken = default)
	{
		await SetConnectorDataAsync(group, cToken);
		return OperationResult.Success(group);
	}
	
	private async Task<OperationResult<List<UserGroupDto>>> SetConnectorDataByListAsync(List<UserGroupDto> groupsData, CancellationToken cToken = default)
	{
		// Times the batched connector fill as its own trace scope, next to the database-load scope
		// in GetAllUserGroupsAsync.
		using (_traceEventsLogger.DeriveTraceEventsLogScope("Fill connector data in groups"))
		{
			await BulkSetConnectorDataAsync(groupsData, cToken);
		}

		return OperationResult.Success(groupsData);
	}
	
	public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetAllUserGroupsAsync(CancellationToken cToken = default)
	{
		try
		{
			List<UserGroupDto> groups;
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Load groups from database"))
			{
				// AutoMapper projects in SQL, so only the DTO's columns are read; sorting by Name
				// happens on the projected rows.
				groups = await _db.Groups.AsNoTracking()
					.ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
					.OrderBy(o => o.Name)
					.ToListAsync(cToken);
			}

			return await SetConnectorDataByListAsync(groups, cToken);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); } 
		catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
	}

	public async Task<IOperationResult<PagedList<UserGroupDto>>> GetUserGroupPageAsync(IFullRequest<UserGroupDto> request, CancellationToken cToken = default)
	{
		try
		{
			// No await here: list holds the task from ToPagedListAsync. It is awaited inside the
			// Success call further down, which is still inside the try, so its exceptions reach
			// the catch blocks.
			var list = _db.Groups.AsNoTracking()
				.Include(g => g.ConnectorsReferences)
				.OrderByDescending(o => o.DateCreated)
				.Select(g => new UserGroupDto
				{
					Id = g.Id,
					Name = g.Name,
					ActiveDirectorySid = g.ActiveDirectorySid,
					Description = g.Description,
					Connectors = g.ConnectorsReferences
						.Select(r => r.UserConnector)
						.OrderBy(c => c.Name)
						.Select(c => new ConnectorDto
						{
							Id = c.Id,
							Name = c.Name,
							Type = c.Type
						}).ToList(),
					DateCreated = g.DateCreated
				})
				// The filters and sort come with the user group page request (UserGroupPageRequest);
				// a request without them leaves the list unfiltered and in the default order.
				.ApplyFilter((request as IFilterRequest<UserGroupDto, UserGroupDtoFilter>)?.Filters)
				.ApplySearchFilter(request, true)
				.OrderByDescending(x => x.DateCreated, OrderMode.Default)
				.ApplyOrdering((request as IOrderingRequest<UserGroupDto, UserGroupDtoOrdering>)?.Sort)
				.ToPagedListAsync(request, cToken);
            
			// The database query actually runs at this await.
			return OperationResult.Success(await list);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<PagedList<UserGroupDto>>(); } 
		catch (Exception e) { return OperationResult.Error<PagedList<UserGroupDto>>(e); }
	}
	
	public async Task<IOperationResult<UserGroupDto>> GetUserGroupByIdAsync(int id, CancellationToken cToken = default)
	{
		try
		{
			var group = await _db.Groups.AsNoTracking()
				.Where(g => g.Id == id)
				.ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
				.FirstOrDefaultAsync(cToken);

			// A missing id gives NotFound rather than an Error result.
			if (group is null)
				return OperationResult.NotFound<UserGroupDto>();

			return await SetConnectorDataWithResultAsync(group, cToken); 
		}
		catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
		catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
	}

	public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupByIdsAsync(IEnumerable<int> groupIds, CancellationToken cToken = default)
	{
		try
		{
			// Turns the input into a list once so that Contains can be translated into SQL.
			var groupsIds = groupIds.ToList();
			var groups = await _db.Groups.AsNoTracking()
				.Where(g => groupsIds.Contains(g.Id))
				.OrderBy(o => o.Name)
				.ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
				.ToListAsync(cToken);
			
			// NotFound only when none of the ids match. If only some match, those groups are
			// returned and the missing ids are dropped without notice.
			if (!groups.Any())
				return OperationResult.NotFound<IEnumerable<UserGroupDto>>();

			return await SetConnectorDataByListAsync(groups, cToken); 
		}
		catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
		catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
	}

	public async Task<IOperationResult<UserGroupDto>> GetUserGroupsByNameAsync(string name, CancellationToken cToken = default)
	{
		try
		{
			// A null or empty name gives NotFound without touching the database.
			if (string.IsNullOrEmpty(name))
				return OperationResult.NotFound<UserGroupDto>();

			// Both sides are lowercased, so the match ignores case: "Sales" finds a group stored
			// as "SALES".
			var group = await _db.Groups.AsNoTracking()
				.Where(g => g.Name.ToLower() == name.ToLower())
				.ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
				.FirstOrDefaultAsync(cToken);

			if (group is null)
				return OperationResult.NotFound<UserGroupDto>();

			return await SetConnectorDataWithResultAsync(group, cToken);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
		catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
	}
	
	public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupsByNamesAsync(IEnumerable<string> groupsNames, CancellationToken cToken = default)
	{
		try
		{
			// Lazy sequence: it is lowercased when EF Core builds the query and again when the
			// counts are compared further down.
			var gNames = groupsNames.Select(n => n.ToLower());
			// Unlike the other lookups this query tracks its entities and loads full Group rows,
			// which are mapped afterwards.
			var groups = await _db.Groups
				.Where(g => gNames.Contains(g.Name.ToLower())).ToListAsync(cToken);

			// Every name passed in must match a group. For example, names ["a","b"] with only "a"
			// stored give 1 against 2, so the result is NotFound and no partial list is returned.
			if (groups.Count() != groupsNames.Count())
				return OperationResult.NotFound<IEnumerable<UserGroupDto>>();

			var groupData = new List<UserGroupDto>();
			foreach (var targetGroup in groups)
			{
				var group = _mapper.Map<UserGroupDto>(targetGroup);
				// Runs one connector query for each matched group inside the loop, unlike the
				// batched lookups.
				group.Connectors.AddRange((await _db.GroupConnectorReferences
					.AsNoTracking()
					.Include(grc => grc.Group)
					.Include(grc => grc.UserConnector)
					.Where(gcr => gcr.Group.Id == targetGroup.Id).ToListAsync(cToken)).Select(x => new ConnectorDto
				{
					Id = x.UserConnector.Id, 
					Name = x.UserConnector.Name, 
					Type = x.UserConnector.Type
				}));
				
				groupData.Add(group);
			}
			return OperationResult.Success<List<UserGroupDto>>(groupData);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
		catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
	}

	/// <summary>
	/// Lowercases sidName and compares it with the group Name column, the same match as
	/// GetUserGroupsByNameAsync, then adds connectors to the first match.
	/// </summary>
	public async Task<IOperationResult<UserGroupDto>> GetUserGroupBySidNameAsync(string sidName, CancellationToken cToken = default)
	{
		try
		{
			if (string.IsNullOrEmpty(sidName))
				return OperationResult.NotFound<UserGroupDto>();

			var group = await _db.Groups
				.AsNoTracking()
				.Where(g => g.Name.ToLower() == sidName.ToLower())
				.ProjectTo<UserGroupDto>(_mapper.ConfigurationProvider)
				.FirstOrDefaultAsync(cToken);

			if (group is null)
				return OperationResult.NotFound<UserGroupDto>();

			return await SetConnectorDataWithResultAsync(group, cToken);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
		catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
	}
	
	public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupsBySidNamesAsync(IEnumerable<string> sidNames, CancellationToken cToken = default)
	{
		try
		{
			// Normalises the input: null gives an empty list, blank entries are dropped, and the
			// rest are lowercased and de-duplicated. For example, ["S-1","s-1",""] becomes
			// ["s-1"].
			var groupNames = sidNames?.Where(s => !string.IsNullOrWhiteSpace(s))
				.Select(s => s.ToLowerInvariant())
				.Distinct()
				.ToList() ?? [];

			// No usable SID left means NotFound without a database query.
			if (groupNames.Count == 0)
				return OperationResult.NotFound<IEnumerable<UserGroupDto>>();

			var groups = await _db.Groups
				.AsNoTracking()
				.Where(g => g.ActiveDirectorySid != null &&
				            groupNames.Contains(g.ActiveDirectorySid!.ToLower()))
				.ToListAsync(cToken);

			// Every distinct SID must match exactly one group. Too few or too many matches both
			// give NotFound.
			if (groups.Count != groupNames.Count)
				return OperationResult.NotFound<IEnumerable<UserGroupDto>>();

			var groupIds = groups.Select(g => g.Id).ToList();
			// Grouping and building the dictionary are done in the query, which gives a
			// GroupId-to-connectors map in one round trip.
			var connectorsLookup = await _db.GroupConnectorReferences
				.AsNoTracking()
				.Where(reference => groupIds.Contains(reference.GroupId))
				.Select(reference => new
				{
					reference.GroupId,
					Connector = new ConnectorDto
					{
						Id = reference.UserConnector.Id,
						Name = reference.UserConnector.Name,
						Type = reference.UserConnector.Type
					}
				})
				.GroupBy(item => item.GroupId)
				.ToDictionaryAsync(
					group => group.Key,
					group => group.Select(item => item.Connector).ToList(),
					cToken);

			// Maps each entity and adds its connectors from the lookup. Groups without references
			// keep their mapped Connectors list.
			var groupDtos = groups.ConvertAll(group =>
			{
				var dto = _mapper.Map<UserGroupDto>(group);
				if (connectorsLookup.TryGetValue(group.Id, out var connectors))
				{
					dto.Connectors.AddRange(connectors);
				}

				return dto;
			});

			return OperationResult.Success<IEnumerable<UserGroupDto>>(groupDtos);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<IEnumerable<UserGroupDto>>(); }
		catch (Exception e) { return OperationResult.Error<IEnumerable<UserGroupDto>>(e); }
	}

	public async Task<IOperationResult<UserGroupDto>> CreateUserGroupAsync(UserGroupDto group, CancellationToken cToken = default)
	{
		try
		{ 
			var groupEntity = _mapper.Map<Group>(group);
			// The creation time is always set here in UTC, and any DateCreated in the incoming DTO
			// is overwritten.
			groupEntity.DateCreated = DateTime.UtcNow;
			
			// Name uniqueness uses plain equality, unlike the lowercased lookups, so any
			// case-insensitivity comes from the database comparison.
			var exists = await _db.Groups.AnyAsync(t => t.Name == group.Name, cToken);
			if (exists)
				return OperationResult.Error<UserGroupDto>(new GroupWithNameAlreadyExistsException());

			// Connector links are only made when the group has an ActiveDirectorySid. Without one,
			// the connectors in the DTO are ignored.
			if (group.ActiveDirectorySid is not null)
			{
				var groupConnectorReferences = new List<GroupConnectorReference>();
				foreach (var connector in group.Connectors)
				{
					var searchedConnector = await _db.UserConnectors.FirstOrDefaultAsync(x => x.Id == connector.Id, cToken);
					// An unknown connector id returns before anything is added to the context, so
					// neither the group nor any reference is saved.
					if (searchedConnector is null)
						return OperationResult.NotFound<UserGroupDto>(new UserConnectorNotFoundException());

					var groupConnectorReference = new GroupConnectorReference { UserConnector = searchedConnector, Group = groupEntity };
					groupConnectorReferences.Add(groupConnectorReference);
				}
				// References point at the unsaved groupEntity, and EF Core fills in the group's
				// key when the single SaveChangesAsync below inserts both.
				_db.GroupConnectorReferences.AddRange(groupConnectorReferences);
			}
			_db.Groups.Add(groupEntity);
			await _db.SaveChangesAsync(cToken);
			// Maps the saved entity, which now carries its database id, then reloads its
			// connectors from the database.
			var other = _mapper.Map<UserGroupDto>(groupEntity);
			return await SetConnectorDataWithResultAsync(other, cToken);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
		catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
	}
	
	public async Task<IOperationResult<UserGroupDto>> UpdateUserGroupAsync(int id, UserGroupDto group, CancellationToken cToken = default)
	{
		try
		{
			var existing = await _db.Groups
				.FirstOrDefaultAsync(g => g.Id == id, cToken);

			// The name conflict is checked before the group's existence. A missing id whose name
			// is already used elsewhere therefore returns the conflict, with status Exception and
			// the caller's DTO.
			if (await _db.Groups.AnyAsync(t => t.Name == group.Name && t.Id != id, cToken))
				return new OperationResult<UserGroupDto>(StatusOperation.Exception, new GroupWithNameAlreadyExistsException(), group);
			
			if (existing is null)
				return OperationResult.NotFound<UserGroupDto>();

			// Copies the DTO onto the tracked entity, so its fields are written by the
			// SaveChangesAsync below.
			_mapper.Map(group, existing);
			// This is an unexecuted query: it runs again on each Any in the loop and once more at
			// the end, so the final connector list includes references added during this call.
			var existingConnectors = _db.GroupConnectorReferences
				.Include(grc => grc.Group)
				.Include(grc => grc.UserConnector)
				.Where(gcr => gcr.Group.Id == existing.Id);
			// Links are only added. A reference whose connector is absent from the DTO stays in
			// place.
			foreach (var connector in group.Connectors)
			{
				if (!existingConnectors.Any(x => x.Group.Id == id && x.UserConnector.Id == connector.Id))
				{
					var searchedConnector = await _db.UserConnectors.FirstOrDefaultAsync(x => x.Id == connector.Id, cToken);
					// An unknown connector id returns NotFound before SaveChangesAsync, so neither
					// the mapped fields nor any new links are saved.
					if (searchedConnector is null)
						return OperationResult.NotFound<UserGroupDto>(new UserConnectorNotFoundException());

					var groupConnectorReference = new GroupConnectorReference { UserConnector = searchedConnector, Group = existing };
					_db.GroupConnectorReferences.Add(groupConnectorReference);
				}
			}
			
			_db.Groups.Update(existing);
			await _db.SaveChangesAsync(cToken);
			// Runs after the save, so users are notified only once the change is stored.
			await NotifiUserMediatorAsync(existing, ChangeType.Modified);
			var other = _mapper.Map<UserGroupDto>(existing);
			// Reads connectors back from the database, which covers both the links already there
			// and the ones just added.
			other.Connectors.AddRange(await existingConnectors
				.Select(x => new ConnectorDto
				{
					Id = x.UserConnector.Id,
					Name = x.UserConnector.Name,
					Type = x.UserConnector.Type
				})
				.ToListAsync(cToken));
			return OperationResult.Success(other);
		}
		catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
		catch (Exception e) { return new OperationResult<UserGroupDto>(StatusOperation.Exception, e, group); }
	}

	/// <summary>
	/// Finds the ids of the group's members through UserGroupRelationships, loads those users
	/// through the users service and passes them to the mediator with the given change type.
	/// </summary>
	private async Task NotifiUserMediatorAsync(Group existing, ChangeType changeType)
	{
		var userIds = await _db.UserGroupRelationships
			.Where(e => e.GroupId == existing.Id)
			.Select(s => s.UserId)
			.ToArrayAsync();
		var users = await _usersService.GetUsersByIdsAsync(userIds);
		await _userMediator.Notify(users, changeType);
	}

	/// <summary>
	/// Marker written over a deleted group's name in filter value lists. It keeps the slot in place
	/// and never equals a real name match.
	/// </summary>
	public const string DELETED_GROUP = "{{<<DELETED>>}}";
	public async Task<IOperationResult<UserGroupDto>> DeleteUserGroupAsync(int id, CancellationToken cToken = default)
	{
		try
		{
			// Loaded with tracking, because Remove below needs a tracked entity.
			var existing = await _db.Groups.FirstOrDefaultAsync(g => g.Id == id, cToken);
			if (existing is null)
				return OperationResult.NotFound<UserGroupDto>();

			// Notification comes first, while the group's relationships can still be read.
			await NotifiUserMediatorAsync(existing, ChangeType.Modified);
			// These filter edits are only staged. The SaveChangesAsync below commits them together
			// with removing the group.
			await DeleteFromReferencesTableAsync(existing.Name, cToken);
			
			var deleted = _db.Groups.Remove(existing);
			await _db.SaveChangesAsync(cToken);

			return OperationResult.Success(_mapper.Map<UserGroupDto>(deleted.Entity));
		}
		catch (OperationCanceledException) { return OperationResult.Abort<UserGroupDto>(); }
		catch (Exception e) { return OperationResult.Error<UserGroupDto>(e); }
	}

	/// <summary>
	/// Runs the five cleanups one after another, which the single DbContext needs because it cannot
	/// run operations in parallel. Filters are matched by group name, not by id.
	/// </summary>
	private async Task DeleteFromReferencesTableAsync(string name, CancellationToken cToken = default)
	{
		await DeleteFromRulesAsync(name, cToken);
		await DeleteFromLicenseRulesAsync(name, cToken);
		await DeleteFromRestrictionsAsync(name, cToken);
		await DeleteFromAdminRulesAsync(name, cToken);
		await DeleteFromReportsAsync(name, cToken);
	}

	private async Task DeleteFromRulesAsync(string name, CancellationToken cToken = default)
	{
		// Streams every security rule. Only rules with at least one filter on "UserGroup.Name" are
		// changed.
		await foreach (var rule in _db.SecurityRules)
		{
			if (rule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
			{
				// RemoveGroup is applied to every filter of a matching rule, including filters on
				// other attributes.
				foreach (var filter in rule.UserFilter) RemoveGroup(name, filter);
				
				cToken.CheckCancellationRequest();

				// Marks the rule as modified. It is not saved until DeleteUserGroupAsync calls
				// SaveChangesAsync.
				_db.Update(rule);
			}
		}
	}

	private async Task DeleteFromAdminRulesAsync(string name, CancellationToken cToken = default)
	{
		// Same pass as DeleteFromRulesAsync, run over AdminSecurityRules.
		await foreach (var rule in _db.AdminSecurityRules)
		{
			if (rule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
			{
				foreach (var filter in rule.UserFilter) RemoveGroup(name, filter);

				cToken.CheckCancellationRequest();

				_db.Update(rule);
			}
		}
	}

	private async Task DeleteFromLicenseRulesAsync(string name, CancellationToken cToken = default)
	{
		// Same pass as DeleteFromRulesAsync, run over LicenseRules.
		await foreach (var rule in _db.LicenseRules)
		{
			if (rule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
			{
				foreach (var filter in rule.UserFilter) RemoveGroup(name, filter);

				cToken.CheckCancellationRequest();

				_db.Update(rule);
			}
		}
	}

	private async Task DeleteFromRestrictionsAsync(string name, CancellationToken cToken = default)
	{
		// Same pass as DeleteFromRulesAsync, run over Restrictions.
		await foreach (var rule in _db.Restrictions)
		{
			if (rule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
			{
				foreach (var filter in rule.UserFilter) RemoveGroup(name, filter);

				cToken.CheckCancellationRequest();

				_db.Update(rule);
			}
		}
	}

	private async Task DeleteFromReportsAsync(string name, CancellationToken cToken = default)
	{
		// Same pass as DeleteFromRulesAsync, run over EmailReports and their user filters.
		await foreach (var rule in _db.EmailReports)
		{
			if (rule.UserFilter.Any(x => x.Attribute == "UserGroup.Name"))
			{
				foreach (var filter in rule.UserFilter) RemoveGroup(name, filter);

				cToken.CheckCancellationRequest();

				_db.Update(rule);
			}
		}
	}

	/// <summary>
	/// Only in and notin filters are touched. Only the first exact, case-sensitive match is
	/// overwritten with DELETED_GROUP rather than removed, so the list keeps its length; a name
	/// that appears twice keeps its later copy.
	/// </summary>
	private static void RemoveGroup(string name, SecurityFilter filter)
	{
		if (filter.FilterType is FilterType.@in or FilterType.notin)
		{
			if (filter.Values.Contains(name))
			{
				// For example, name "A" with Values ["A","B","A"] gives index 0 and leaves
				// ["{{<<DELETED>>}}","B","A"].
				var index = filter.Values.FindIndex(i => i == name);
				filter.Values[index] = DELETED_GROUP;
			}
		}
	}
}
