/*
 * Imports directory groups and then users for one connector, writing audit entries after each
 * phase, and finds which users linked to the connector were absent from the latest import. Groups
 * must be imported first: each user's group list arrives as distinguished names and is rewritten
 * to the SIDs of successfully imported groups before the users are imported. The deleted-user
 * helpers take the user import result; one gathers the IDs of every user seen, the other subtracts
 * them from the connector's stored user references.
 */
using System.Runtime.CompilerServices;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;

using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;

using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.DTOs.UserGroupDTOs;

using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers;

using ZaldeTec.Database.Entities.Identity;



namespace ZaldeTec.Services
{
    public sealed partial class ImportUserService : IImportUserService
    {
		/// <summary>
		/// Static, so one holder at a time is shared across every instance of the service.
		/// </summary>
		private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

		private async Task<(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>, Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)>)>
            ImportGroupsAndUsersWithAuditLogsAsync(ActiveDirectoryImportData data, int connId, CancellationToken cToken)
		{
            var auditImport = new ImportAuditHelper(_auditService);
            Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)> importGroups;

			using (_traceEventsLogger.DeriveTraceEventsLogScope("Import groups"))
			{
                importGroups = await _importGroupAndUsersService.ImportGroupsAsync(data.ActiveDirectoryImportedGroups, connId, cToken);
                await auditImport.AuditImportGroupResultAsync(importGroups);
			}

            // Only groups with a successful status and a non-null result are kept, so a failed
            // group disappears from every user's membership.
            var importedGroupRefs = importGroups.Where(x => x.Value.Item2.Result != null && x.Value.Item2.Status == StatusOperation.Success)
                .Select(x => (x.Value.Item2.Result.ActiveDirectorySid, x.Key.DistinguishedName)).ToList();

            foreach (var user in data.ActiveDirectoryImportedUsers)
            {
                // For example, Groups ["CN=A", "CN=B"] with only A imported as "sidA" becomes
                // ["sidA"]. The input data is changed in place, so a second pass over the same
                // data would compare SIDs against distinguished names.
                var groups = importedGroupRefs.Where(g => user.Groups.Contains(g.DistinguishedName));
                var refs = groups.Select(g => g.ActiveDirectorySid).ToArray();

                user.Groups = refs;
            }

            Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)> importUsers;

			using (_traceEventsLogger.DeriveTraceEventsLogScope("Import users"))
			{
                importUsers = await _importGroupAndUsersService.ImportUsersAsync(data.ActiveDirectoryImportedUsers, connId, false, cToken);
                await auditImport.AuditImportUsersResultAsync(importUsers);
			}

            return (importGroups, importUsers);
		}

        #region Deleted Users

        /// <summary>
        /// Successful entries give their ID directly, while every other entry is looked up by name,
        /// so users whose import did not succeed still count as present.
        /// </summary>
        private async Task<HashSet<string>> GetImportedUsersIdsAsync(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)> importedUsers)
        {
            var userIds = importedUsers
                .Where(x => x.Value.Item2.Status == StatusOperation.Success)
                .Select(x => x.Value.Item2.Result.Id)
                .ToHashSet();

            var updatedUsers = importedUsers
              .Where(x => x.Value.Item2.Status != StatusOperation.Success)
              .Select(x => x.Key.Name);

            foreach (var updateUserName in updatedUsers)
            {
                var userId = await _usersService.GetUserIdByName(updateUserName);
                userIds.Add(userId);
            }

            return userIds;
        }

        /// <summary>
        /// Example: connector references {u1, u2, u3} with imported {u1, u3} returns {u2}.
        /// </summary>
        private async Task<HashSet<string>> GetDeletedUsersIdsAsync(int connectorId, HashSet<string> importedUsersIds, CancellationToken cToken)
        {
            var currentUsers = await _dbContext.UserConnectorReferences
                .Include(x => x.Connector)
                .Where(x => x.Connector.Id == connectorId)
                .Select(x => x.UserId)
                .ToListAsync(cToken);

            return currentUsers.Where(x => !importedUsersIds.Contains(x)).ToHashSet();
        }

		#endregion

		private record GroupDto(int Id, string ActiveDirectorySid);

		private record UserDto(string Id, string UserName);
	}
}
