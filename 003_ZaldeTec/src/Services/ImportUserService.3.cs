/*
 * Runs an import over several connectors. Each connector's batch of groups and users is imported
 * with audit logs, its outcome is tallied into a shared ActiveDirectoryImportResultData, and the
 * users it reports as removed are gathered as deactivation candidates. A candidate still
 * referenced by another connector loses only this connector's reference, and anyone imported by
 * any connector is dropped from the candidates. The remaining candidates are logged by name and
 * passed to the users service bulk update in a single call once all connectors are done.
 * GetResultImport runs once per connector, so its counters and error list build up across the
 * loop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.SerializationTypes;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Services.Interfaces;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Services
{
    public sealed partial class ImportUserService : IImportUserService
    {
        #region ImportUserData

        /// <summary>
        /// ImportData and ConnectorIds are read by the same index, so ConnectorIds needs at least
        /// as many entries as ImportData. With no import data the loop never runs, and the bulk
        /// update receives an empty array.
        /// </summary>
        private async Task ImportCollectionDataAsync(
            CollectionActiveDirectoryImportData importByConnectors,
            ActiveDirectoryImportResultData importResultData,
            CancellationToken cToken = default)
        {
            // Both sets span every connector. deletedUsersIds is never reset, so each later pass
            // checks again the candidates gathered by earlier connectors.
            var importedUsersIds = new HashSet<string>();
            var deletedUsersIds = new HashSet<string>();

            int index = 0;

            while(index < importByConnectors.ImportData.Count)
            {
                var importData = importByConnectors.ImportData[index];
                var connId = importByConnectors.ConnectorIds[index];

                var (importGroups, importUsers) = await ImportGroupsAndUsersWithAuditLogsAsync(importData, connId, cToken);

                var usersIds = await GetImportedUsersIdsAsync(importUsers);
                importedUsersIds.UnionWith(usersIds);

                var deletedUsers = await GetDeletedUsersIdsAsync(connId, usersIds, cToken);
                deletedUsersIds.UnionWith(deletedUsers);

                // Finds candidates from this pass and earlier ones that are referenced by a
                // connector other than the current one. The result is turned into a set before the
                // Contains calls below.
                var deletedUsersWithOtherReferences = (await _dbContext
                    .UserConnectorReferences
                    .Where(x => x.Connector.Id != connId && deletedUsersIds.Contains(x.UserId))
                    .Select(x => x.UserId)
                    .Distinct()
                    .ToListAsync())
                    .ToHashSet();

                if (deletedUsersWithOtherReferences.Count > 0)
                {
                    // Deletes only the current connector's links for those users and leaves the
                    // other connector's reference in place. It then drops those users from the
                    // candidates so the bulk update does not receive them.
                    await _dbContext
                        .UserConnectorReferences
                        .Where(x => x.Connector.Id == connId && deletedUsersWithOtherReferences.Contains(x.UserId))
                        .ExecuteDeleteAsync();

                    deletedUsersIds.RemoveWhere(deletedUsersWithOtherReferences.Contains);
                }

                // Adds this connector's outcome to the shared result data before moving to the
                // next index.
                GetResultImport(importGroups, importUsers, importResultData, _logger);
                ++index;
            }

            // Example: connector A lists user 3 as removed and connector B imports user 3. Because
            // 3 is in importedUsersIds, it is excluded here even though A's pass added it.
            deletedUsersIds.ExceptWith(importedUsersIds);

            // Names are fetched only when warnings are enabled. ConnectorIds[0] always exists at
            // this point, because a non-empty set means at least one pass ran. The message names
            // only the first connector, even when several ran.
            if (deletedUsersIds.Any() && _logger.IsEnabled(LogLevel.Warning))
            {
                var deletedUsersNames = await _usersService.GetUserNamesByIdsDictionary(deletedUsersIds, cToken);

                _logger.LogWarning(
                    "During the scheduled import process for the connector ID \"{connectorId}\", the following users will be deactivated: {toDeactivateUserNames}.",
                        importByConnectors.ConnectorIds[0], string.Join(',', deletedUsersNames.Values));
            }

            // Runs even when the set is empty and passes false as the value for every remaining
            // id.
            await _usersService.BulkUpdateInactiveFieldForUsersAsync(deletedUsersIds.ToArray(), false, cToken);
        }

        private static void GetResultImport(Dictionary<IActiveDirectoryData, (TypeOperationResult type, IOperationResult<UserGroupDto> operation)> importGroups,
            Dictionary<IActiveDirectoryData, (TypeOperationResult type, IOperationResult<ZaldeTecUser> operation)> importUsers,
            ActiveDirectoryImportResultData importResultData,
            ILogger<ImportUserService> logger)
        {
            // These counts add to the totals from earlier connectors. TotalImportedUsersCount
            // counts every user entry, whatever its status.
            importResultData.SuccessfullyImportedUsersCount += importUsers.Count(x => x.Value.operation.Status == StatusOperation.Success && x.Value.type == TypeOperationResult.New);
            importResultData.SuccessfullyModifiedUsersCount += importUsers.Count(x => x.Value.operation.Status == StatusOperation.Success && x.Value.type == TypeOperationResult.Update);
            importResultData.TotalImportedUsersCount += importUsers.Count;

            // Failures are grouped by Name, so repeated names share one key with their messages
            // joined by "; ". With Skip, a key already added by an earlier connector keeps its
            // earlier message.
            importResultData.UserImportErrors.AddRange(
                importGroups.Where(x => x.Value.operation.Status == StatusOperation.Exception)
                    .GroupBy(x => x.Key.Name)
                    .Select(x => new
                    {
                        Key = $"Error with import group = {x.Key}",
                        Value = string.Join("; ", x.Select(v => v.Value.operation.Exception.Message))
                    })
                    .ToDictionary(k => k.Key, v => v.Value),
                behavior: DuplicateKeyBehavior.Skip
                );

            importResultData.UserImportErrors.AddRange(
                importUsers.Where(x => x.Value.operation.Status == StatusOperation.Exception)
                    .GroupBy(x => x.Key.Name)
                    .Select(x => new
                    {
                        Key = $"Error with import user = {x.Key}",
                        Value = string.Join("; ", x.Select(v => v.Value.operation.Exception.Message))
                    })
                    .ToDictionary(k => k.Key, v => v.Value),
                behavior: DuplicateKeyBehavior.Skip
                );

            // The totals and errors above are recorded whatever the log level; only the summary
            // below is skipped.
            if (!logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            var succededGroupImport = importGroups.Count(x => x.Value.operation.Status == StatusOperation.Success && x.Value.type == TypeOperationResult.New);
            var modifiedGroupImports = importGroups.Count(x => x.Value.operation.Status == StatusOperation.Success && x.Value.type == TypeOperationResult.Update);

            // These counts scan the whole accumulated error list, so they include earlier
            // connectors, unlike the group counts above, which cover only this call.
            var failedUserImports = importResultData.UserImportErrors.Count(err => err.Key.Contains("Error with import user"));
            var failedGroupImports = importResultData.UserImportErrors.Count(err => err.Key.Contains("Error with import group"));

            logger.LogInformation("Import results:\n" +
                                           "Successfully imported users: {usersImportCount}.\n" +
                                           "Of which {newUsersImportCount} were added for the first time, and {updatedUsersImportCount} were updated.\n" +
                                           "Successfully imported groups: {groupsImportCount}.\n" +
                                           "Of which {newGroupsImportCount} were added for the first time, and {updatedGroupsImportCount} were updated.\n" +
                                           "The number of users whose import failed: {failedUsersImportCount}.\n" +
                                           "The number of groups whose import failed: {failedGroupsImportCount}.",
                importResultData.TotalImportedUsersCount,
                importResultData.SuccessfullyImportedUsersCount,
                importResultData.SuccessfullyModifiedUsersCount,
                importGroups.Count,
                succededGroupImport,
                modifiedGroupImports,
                failedUserImports,
                failedGroupImports
                );
        }

        #endregion
    }
}
