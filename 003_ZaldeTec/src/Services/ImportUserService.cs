/*
 * Imports users and groups from enabled LDAP connectors and then reconciles the stored links
 * between users, groups and connectors. ImportUsersFromActiveDirectory splits the active
 * connectors into main and lazy ones and fully imports the main ones. It then asks the lazy ones
 * only for users already known from that import or already linked to a main connector. Groups and
 * users found along the way are gathered in shared lists and only afterwards turned into connector
 * references. Last, references no longer backed by the import are deleted, and the outcome is
 * folded into a single result object that is always returned as a success.
 */
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.Services;

public sealed partial class ImportUserService : IImportUserService
{
	#region Private Fields...

	/// <summary>
	/// Used directly only to query and delete user connector references; every other read and write
	/// goes through the injected services.
	/// </summary>
	private readonly ZaldeTecDatabaseContext _dbContext;
	private readonly UserManager<ZaldeTecUser> _userManager;
	private readonly IUserConnectorService<LdapUserConnector> _userConnectorService;
	private readonly IImportGroupAndUsersService _importGroupAndUsersService;
	private readonly IAuditService _auditService;
	private readonly IStringLocalizer<SharedResource> _localizer;
	private readonly IUserMediator _userMediator;
	private readonly ILdapUserCatalog _ldapUserCatalog;
	private readonly IUsersService _usersService;
	private readonly DirectoriesService _directoriesService;
	private readonly ILogger<ImportUserService> _logger;
	private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

	#endregion Private Fields...

	#region Constructors...

	public ImportUserService(
		ZaldeTecDatabaseContext dbContext,
		UserManager<ZaldeTecUser> userManager,
		IUserConnectorService<LdapUserConnector> userConnectorService,
		IImportGroupAndUsersService importGroupAndUsersService,
		IAuditService auditService,
		IStringLocalizer<SharedResource> localizer,
		IUserMediator userMediator,
		ILdapUserCatalog ldapUserCatalog,
		IUsersService usersService,
		DirectoriesService directoriesService,
		ILogger<ImportUserService> logger,
		ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
	{
		_dbContext = dbContext;
		_userManager = userManager;
		_userConnectorService = userConnectorService;
		_importGroupAndUsersService = importGroupAndUsersService;
		_auditService = auditService;
		_localizer = localizer;
		_userMediator = userMediator;
		_ldapUserCatalog = ldapUserCatalog;
		_usersService = usersService;
		_directoriesService = directoriesService;
		_logger = logger;
		_traceEventsLogger = traceEventsLogger;
	}

	#endregion Constructors...

	#region Public Methods...

	public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersFromActiveDirectory(
		bool includeUsersFromLazyConnectors,
		CancellationToken cToken = default)
	{
		// With includeUsersFromLazyConnectors false the lazy list is empty, so the lazy update
		// step below is skipped.
		var (mainConnectors, lazyConnectors) = await GetEnabledConnectorsAsync(includeUsersFromLazyConnectors, cToken);

		// Filled by both import passes and consumed only once both have finished, so group
		// references are created a single time for main and lazy results together.
		var importedGroups = new List<(string Domain, int ConnectorId)>();
		var result = new ActiveDirectoryImportResultData();
		// Kept apart from result because only the lazy pass writes to it; its status is checked
		// below to decide the final status.
		var resultImport = new ActiveDirectoryImportResultData();

		var importedUsers = mainConnectors.Count > 0
			? await ImportAdDataAsync(
				await GetUsersByConnectorsAsync(mainConnectors, cToken),
				result,
				importedGroups,
				cToken)
			: [];

		// Lets the lazy connectors also refresh users who are linked to a main connector but were
		// not returned by the import just run.
		var linkedUserNames = await _usersService.GetUserNamesLinkedToConnectorsAsync([.. mainConnectors.Select(x => x.Connector.Id)], cToken);

		var updatedUsers = lazyConnectors.Count > 0
			? await UpdateUsersByLazyConnectorsAsync(lazyConnectors, importedUsers, linkedUserNames, resultImport, importedGroups, cToken)
			: [];

		await SyncGroupConnectorReferencesAsync(importedGroups, cToken);

		var actualUsers = await ConcatResultsAsync(importedUsers, updatedUsers, cToken);

		if (actualUsers.Count > 0)
		{
			await SyncUserConnectorReferencesAsync(actualUsers, cToken);
		}

		// When neither pass had anything to work with, the status is reported as
		// AllConnectorsDisabled. Otherwise lazy-pass errors replace the main status only if the
		// lazy pass actually produced users.
		if ((resultImport.ActiveDirectoryImportStatus == CollectionActiveDirectoryImportStatus.NoConnectorServer)
			&& (result.ActiveDirectoryImportStatus == CollectionActiveDirectoryImportStatus.NoSelectedConnectors)
			&& (updatedUsers.Count == 0))
		{
			result.ActiveDirectoryImportStatus = CollectionActiveDirectoryImportStatus.AllConnectorsDisabled;
		}
		else if (resultImport.HasErrors && updatedUsers.Count != 0)
		{
			result.ActiveDirectoryImportStatus = resultImport.ActiveDirectoryImportStatus;
			result.SetFailures(resultImport.FailedItems);
		}

		return OperationResult.Success(result);
	}

	#endregion Public Methods...

	#region Private Methods...

	private async Task<(IReadOnlyList<LdapUserConnector> MainConnectors, IReadOnlyList<LdapUserConnector> LazyConnectors)> GetEnabledConnectorsAsync(
		bool includeLazy,
		CancellationToken cToken)
	{
		// The scope groups the trace events of the connector lookup under the public import
		// method's name.
		using (_traceEventsLogger.DeriveTraceEventsLogScope("Import and user settings from LDAP", nameof(ImportUsersFromActiveDirectory)))
		{
			var result = await _userConnectorService.GetActiveConnectorsAsync(cToken);

			// A failed lookup is treated like having no active connectors, so the import goes on
			// with empty lists.
			var d = result.IsSuccess ? result.Result : [];

			// The first list keeps non-lazy connectors, plus lazy ones when includeLazy is set.
			// The second list is empty unless includeLazy is set.
			return (
				d.Where(x => !x.UseLazyLoad || includeLazy).ToList(),
				d.Where(x => includeLazy).ToList());
		}
	}

	private Task<CollectionActiveDirectoryImportData> GetUsersByConnectorsAsync(
		IReadOnlyList<LdapUserConnector> connectors,
		CancellationToken cToken)
	{
		// Because of OnlyOnRanToCompletion, a faulted or canceled catalog call leaves the
		// continuation canceled, so awaiting it throws a TaskCanceledException instead of the
		// catalog's own exception.
		return _ldapUserCatalog
			.ImportMultiConnectorsAsync(connectors, cToken)
			.ContinueWith(t => t.Result.Result, TaskContinuationOptions.OnlyOnRanToCompletion);
	}

	private async Task<IReadOnlyList<UpdatedUserInfo>> ImportAdDataAsync(
		CollectionActiveDirectoryImportData adData,
		ActiveDirectoryImportResultData result,
		List<(string Domain, int ConnectorId)> groupAccumulator,
		CancellationToken cToken)
	{
		var imported = new List<UpdatedUserInfo>();

		// ImportData and ConnectorIds are parallel lists: entry i of the data came from the
		// connector at index i.
		for (var i = 0; i < adData.ImportData.Count; i++)
		{
			var data = adData.ImportData[i];
			var connId = adData.ConnectorIds[i];

			var (importedGroup, importedUser) = await ImportGroupsAndUsersWithAuditLogsAsync(data, connId, cToken);

			// accumulate groups for post-import connector sync
			groupAccumulator.AddRange(
				data.ActiveDirectoryImportedGroups.Select(g => (g.Sid, connId)));

			// collect users for post-import connector sync
			imported.AddRange(importedUser
				.Where(u => u.Value.Item2.Status == StatusOperation.Success)
				.Select(u => new UpdatedUserInfo(null, u.Value.Item2.Result.UserName, connId, null)));

			// Merges this connector's group and user outcomes into the shared result, so failures
			// from every connector build up in one object.
			GetResultImport(importedGroup, importedUser, result, _logger);
		}

		return imported;
	}
	private async Task SyncGroupConnectorReferencesAsync(
		IEnumerable<(string Domain, int ConnectorId)> importedGroups,
		CancellationToken cToken)
	{
		// Pairs are not deduplicated, so a group reported twice for the same connector is updated
		// twice. A reference is added only when the update returns a group with an Id.
		foreach (var (domain, connId) in importedGroups)
		{
			var updatedGroup = await _importGroupAndUsersService.UpdateGroupByDomainPrincipalForConnectorAsync(domain, connId, cToken);

			if (updatedGroup?.Id != null)
			{
				await _userConnectorService.AddUserGroupConnectorReferenceAsync(updatedGroup.Id, connId);
			}
		}
	}
	private async Task<IReadOnlyList<UpdatedUserInfo>> UpdateUsersByLazyConnectorsAsync(
		IReadOnlyList<LdapUserConnector> lazyConnectors,
		IReadOnlyList<UpdatedUserInfo> importedUsers,
		IEnumerable<string> linkedUserNames,
		ActiveDirectoryImportResultData result,
		List<(string Domain, int ConnectorId)> groupAccumulator,
		CancellationToken cToken)
	{
		var updated = new List<UpdatedUserInfo>();

		// Case-insensitive, so "Alice" from the import and "alice" from the linked names make a
		// single entry. The lazy connectors are queried only for these names.
		var usersToUpdate = new HashSet<string>(importedUsers.Select(u => u.UserName), StringComparer.OrdinalIgnoreCase);
		usersToUpdate.UnionWith(linkedUserNames);

		IOperationResult<CollectionActiveDirectoryImportData> lazyResult;

		using (_traceEventsLogger.DeriveTraceEventsLogScope("Import data from lazy connectors", null))
		{
			lazyResult = await _ldapUserCatalog.ImportMultiLazyConnectorsAsync(lazyConnectors, usersToUpdate, cToken);
		}

		using (_traceEventsLogger.DeriveTraceEventsLogScope("Updating/creating users and groups from imported data", null))
		{
			// The lazy data goes through the same import path as the main data, so its groups join
			// the same accumulator and its failures land in the lazy result object.
			updated.AddRange(await ImportAdDataAsync(lazyResult.Result, result, groupAccumulator, cToken));
		}

		return updated;
	}

	private async Task SyncUserConnectorReferencesAsync(
		IReadOnlyList<UpdatedUserInfo> actualUsers,
		CancellationToken cToken)
	{
		// Deduplicated by name and connector before references are added, so each pair is
		// requested once. The full list is still passed on for the removal step.
		var uniqueUsers = actualUsers
			.DistinctBy(u => (u.UserName, u.ConnectorId))
			.ToList();

		using (_traceEventsLogger.DeriveTraceEventsLogScope("Adding new user connector references", null))
		{
			foreach (var info in uniqueUsers)
			{
				var userId = info.UserId;
				if (string.IsNullOrEmpty(userId))
				{
					userId = await _usersService.GetUserIdByName(info.UserName);
				}

				// If ConcatResultsAsync could not resolve the connector, the reference is created
				// as non-lazy.
				var useLazyLoad = info.Connector?.UseLazyLoad ?? false;

				var addResult = await _userConnectorService.AddUserConnectorReferenceByUserIdAsync(userId, info.ConnectorId, useLazyLoad, cToken);

				if (addResult.Status == StatusOperation.Success)
				{
					_logger.LogInformation(
						"Reference has been created to link the user \"{name}\" and the connector ID \"{connectorId}\" during manual import.",
						info.UserName,
						info.ConnectorId);
				}
			}
		}

		using (_traceEventsLogger.DeriveTraceEventsLogScope("Removing obsolete user connector references", null))
		{
			await RemoveObsoleteReferencesAsync(actualUsers, cToken);
		}
	}
	private async Task RemoveObsoleteReferencesAsync(
		IReadOnlyList<UpdatedUserInfo> actualUsers,
		CancellationToken cToken)
	{
		// Reference pairs matching one of these user and connector pairs are kept for that user.
		var actualPairs = actualUsers
			.Select(u => (u.UserId, u.ConnectorId))
			.ToHashSet();

		var connectorsResult = await _userConnectorService.GetActiveConnectorsAsync(cToken);

		if (!connectorsResult.IsSuccess)
		{
			return;
		}

		var connectorIds = connectorsResult.Result.Select(x => x.Connector.Id).ToArray();

		var references = await _dbContext.UserConnectorReferences
			.Where(r => connectorIds.Contains(r.Connector.Id))
			.ToListAsync(cToken);

		if (references.Count == 0)
		{
			return;
		}

		var userNames = new Dictionary<string, string>();
		// Names are fetched only to make the log lines readable. With Information logging off, the
		// dictionary stays empty and logs fall back to the user id.
		if (_logger.IsEnabled(LogLevel.Information))
		{
			userNames = await _usersService
				.GetUserNamesByIdsDictionary(references.Select(p => p.UserId), cToken);
		}

		var linksToDelete = new List<UserConnectorReference>();
		foreach (var group in references.GroupBy(r => r.UserId))
		{
			var userId = group.Key;
			var user = await _usersService.GetUserByIdAsync(userId);

			// Inactive users that this run did not return are left untouched, so their references
			// survive.
			if (!user.IsActive && actualUsers.All(u => !string.Equals(u.UserId, userId, StringComparison.Ordinal)))
			{
				continue;
			}

			var toKeep = group.Where(r => actualPairs.Contains((r.UserId, r.Connector.Id))).ToList();
			// Every user keeps at least one reference. For example, a user with references to
			// connectors 1, 2 and 3 and a valid pair only for 2 loses 1 and 3. With no valid pair
			// at all, the first reference in the group is kept and the others are removed.
			if (toKeep.Count == 0)
			{
				toKeep.Add(group.First());
			}

			var toRemove = group.Except(toKeep).ToList();
			linksToDelete.AddRange(toRemove);

			if (toRemove.Count > 0)
			{
				_logger.LogInformation(
					"During the manual import process, the following connections with IDs connectors for the user \"{name}\" were removed: {toRemove}.",
					userNames.GetValueOrDefault(userId, userId),
					string.Join(", ", toRemove));
			}
		}

		if (linksToDelete.Count == 0)
		{
			return;
		}

		// Removals are collected across all users and saved in one SaveChangesAsync call; when
		// nothing is left to delete, the early return above avoids the database round trip.
		_dbContext.UserConnectorReferences.RemoveRange(linksToDelete);
		await _dbContext.SaveChangesAsync(cToken);
	}
	private async Task DeactivateMissingUsersAsync(
		IReadOnlyList<UpdatedUserInfo> actualUsers,
		IEnumerable<string> candidatesForDeactivation,
		CancellationToken cToken)
	{
		var usersToDeactivate = await _usersService.GetUsersNotInSidListAsync(
			candidatesForDeactivation,
			[.. actualUsers.Select(x => x.UserId)],
			cToken);

		foreach (var user in usersToDeactivate)
		{
			await _usersService.DeactivateUserAsync(user.Id, _localizer["Current_user"], cToken);
		}
	}
	private async Task<IReadOnlyList<UpdatedUserInfo>> ConcatResultsAsync(
		IReadOnlyList<UpdatedUserInfo> first,
		IReadOnlyList<UpdatedUserInfo> second,
		CancellationToken cToken)
	{
		// The main results come first, followed by the lazy ones. Duplicates are kept here and
		// removed later by SyncUserConnectorReferencesAsync.
		var merged = first.Concat(second).ToList();

		for (var i = 0; i < merged.Count; i++)
		{
			var info = merged[i];

			// Entries whose lookups fail stay in the list with the field still empty instead of
			// being dropped.
			if (string.IsNullOrEmpty(info.UserId))
			{
				var userId = await _usersService.GetUserIdByName(info.UserName);
				if (userId is not null) info = info with { UserId = userId };
			}

			if (info.Connector is null)
			{
				var connectorResult = await _userConnectorService.GetConnectorByIdAsync(info.ConnectorId, cToken);
				if (connectorResult.Status == StatusOperation.Success) info = info with { Connector = connectorResult.Result };
			}

			// UpdatedUserInfo is rebuilt with with-expressions instead of being changed in place,
			// so the new instance has to be written back into the list at the same index.
			merged[i] = info;
		}

		return merged;
	}

	#endregion Private Methods...
}
