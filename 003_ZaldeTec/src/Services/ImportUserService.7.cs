/*
 * Runs a manual user import from LDAP connectors, behind a semaphore so that concurrent manual
 * runs wait in a queue. It first snapshots the usernames already linked to LDAP connectors, then
 * gets the enabled non-lazy connectors and, if requested, the lazy ones. Users from non-lazy
 * connectors are imported into users and groups, lazy connectors update users, and the two result
 * lists are merged. The merged list and the snapshot then drive deactivation and the sync of user
 * and group connector references. The result object and the group GUID/id list are shared across
 * these steps and filled along the way.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Cronos;
using FluentValidation;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
	public sealed partial class ImportUserService : IImportUserService
	{
		/// <summary>
		/// Выполнить импорт пользователей по всем активным коннекторам вручную.
		/// </summary>
		public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersManual(bool includeUsersFromLazyConnectors, CancellationToken cToken)
		{
			if (Semaphore.CurrentCount == 0)
				_logger.LogWarning("Manual import has been added to the queue because another manual import has already been started.");
			// The wait sits outside the try, so cancelling while queued never reaches the finally
			// and never releases a slot that was not taken.
			await Semaphore.WaitAsync(cToken);
			try
			{
				_logger.LogInformation("Manual import was started by the user \"{user}\".", _usersService.GetCurrentUserName());
				var memberresult = new ActiveDirectoryImportResultData();
				var groupGuidCodePairs = new List<(string objectGuid, int id)>();
				List<string> notTouchedUsers;
				// Taken before any import step changes the data, so it lists the users that were
				// linked to LDAP before this run.
				using (_traceEventsLogger.DeriveTraceEventsLogScope("Querying users with connector references"))
					notTouchedUsers = await _dbContext.Users
							.Join(_dbContext.UserConnectorReferences.Where(r => r.Connector.Type == ZaldeTec.Database.Models.Enums.UserConnectorType.Ldap),
								u => u.Id, r => r.UserId, (u, r) => u.UserName)
							.Distinct()
							.ToListAsync(cToken);

				IReadOnlyList<LdapUserConnector> nonLazy;
				IReadOnlyList<LdapUserConnector>? lazy;
				using (_traceEventsLogger.DeriveTraceEventsLogScope("Collecting active connectors"))
					(nonLazy, lazy) = await GetEnabledConnectorsAsync(includeUsersFromLazyConnectors, cToken);

				// When lazy connectors are not requested, the short-circuit returns before the
				// nullable lazy list is read.
				if (nonLazy.Count == 0)
				{
					// Это случай, когда включены только lazy-коннекторы лдап.
					if (!includeUsersFromLazyConnectors || lazy.Count == 0)
						return OperationResult.Success(memberresult);
				}

				CollectionActiveDirectoryImportData? collectionImportData;
				using (_traceEventsLogger.DeriveTraceEventsLogScope("Importing users from non-lazy connectors"))
					collectionImportData = await GetUsersByConnectorsAsync(nonLazy, cToken);

				// Returns an empty result without running deactivation or reference sync.
				if (collectionImportData.IsEmpty() && includeUsersFromLazyConnectors == false)
					return OperationResult.Success(memberresult);

				IReadOnlyList<UpdatedUserInfo> updatedInfo;
				using (_traceEventsLogger.DeriveTraceEventsLogScope("Updating/creating users and groups according to imported data"))
					updatedInfo = await ImportAdDataAsync(collectionImportData, memberresult, groupGuidCodePairs, cToken);

				using (_traceEventsLogger.DeriveTraceEventsLogScope("Updating users by lazy connectors"))
				{
					var lazyUpdatedInfo = includeUsersFromLazyConnectors
						? await UpdateUsersByLazyConnectorsAsync(lazy, updatedInfo, notTouchedUsers, memberresult, groupGuidCodePairs, cToken)
						: null;

					// The lazy result is null when lazy connectors are not included.
					updatedInfo = await ConcatResultsAsync(updatedInfo, lazyUpdatedInfo, cToken);
				}

				using (_traceEventsLogger.DeriveTraceEventsLogScope("Deactivating missing users"))
					await DeactivateMissingUsersAsync(updatedInfo, notTouchedUsers, cToken);

				// SyncUserConnectorReferencesAsync()
				using (_traceEventsLogger.DeriveTraceEventsLogScope("Sync user connector references"))
					await SyncUserConnectorReferencesAsync(updatedInfo, cToken);

				// SyncGroupConnectorReferencesAsync()
				using (_traceEventsLogger.DeriveTraceEventsLogScope("Sync group connector references"))
					await SyncGroupConnectorReferencesAsync(groupGuidCodePairs, cToken);

				return OperationResult.Success(memberresult);
			}
			catch (Exception err)
			{
				// Exceptions become an error result; the finally still releases the semaphore.
				return OperationResult.Error<ActiveDirectoryImportResultData>(err);
			}
			finally
			{
				Semaphore.Release();
			}
		}
	}
}
