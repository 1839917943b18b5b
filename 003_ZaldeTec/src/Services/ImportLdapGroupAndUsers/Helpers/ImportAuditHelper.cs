/*
 * Turns the results of a directory import into security audit records. Callers pass a dictionary
 * that maps each imported directory entry to its operation type (new or update) and its result.
 * Each public method splits that dictionary into created, updated and failed items and hands each
 * batch to SendAudit, which writes through the injected audit service. Successes are batched into
 * one Info record per action, while each failure gets its own Error record. Calls are awaited one
 * after another, so records are written in that order.
 */
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers
{
    /// <summary>
    /// Helper class for auditing import operations and logging group/user create/update actions.
    /// </summary>
    public sealed class ImportAuditHelper
    {
        private readonly IAuditService _auditService;

        public ImportAuditHelper(IAuditService auditService) => _auditService = auditService;

        /// <summary>
        /// Writes at most one audit record per call; an empty list produces no record and returns
        /// an already completed task.
        /// </summary>
        private Task SendAudit(List<(string Id, string Name)> list, string changedParameterName, SecurityLoggableAction actionAudit, ImportanceLevel levelAudit, string operationObject, string operationResult, string? message = null)
        {
            if (list.Any())
            {
                // Names and ids are joined in the same list order, so for items ("1","A") and
                // ("2","B") names is "A, B" and ids is "1, 2".
                var names = string.Join(", ", list.Select(x => x.Name));
                var ids = string.Join(", ", list.Select(x => x.Id));
                // Only the joined names go into the changed-parameter record; the ids travel in
                // the separate ids argument.
                var records = new List<ChangedParameterRecord>
                {
                    new()
                    {
                        ParameterName = changedParameterName,
                        Value = names
                    }
                };

                return _auditService.AddSecurityAuditRecordAsync(actionAudit, levelAudit, operationObject, names, ids, records, operationResult, message);
            }
            return Task.CompletedTask;
        }

        public async Task AuditImportGroupResultAsync(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)> importGroups)
        {
            // Only entries marked New whose result status is Success count here; Update entries
            // and other statuses are handled by the later passes or not at all.
            var successImportGroups = importGroups
                .Where(x => x.Value.Item1 == TypeOperationResult.New && x.Value.Item2.Status == StatusOperation.Success)
                .Select(x => (Id: x.Value.Item2.Result.Id.ToString(), Name: x.Value.Item2.Result.Name))
                .ToList();
            await SendAudit(successImportGroups, "GroupNames", SecurityLoggableAction.GroupCreatedAD, ImportanceLevel.Info, "UserGroup", "Success", "AD groups were imported");

            var successUpdateGroups = importGroups
                .Where(x => x.Value.Item1 == TypeOperationResult.Update && x.Value.Item2.Status == StatusOperation.Success)
                .Select(x => (Id: x.Value.Item2.Result.Id.ToString(), Name: x.Value.Item2.Result.Name))
                .ToList();
            await SendAudit(successUpdateGroups, "GroupNames", SecurityLoggableAction.GroupEditedAD, ImportanceLevel.Info, "UserGroup", "Success", "AD groups were updated");

            // Failures are picked by Exception status regardless of operation type. The id may be
            // null because the result can be absent, so the name comes from the directory entry
            // key instead.
            var failedImportGroups = importGroups
                .Where(x => x.Value.Item2.Status == StatusOperation.Exception)
                .Select(x => (x.Value.Item2.Result?.Id.ToString(), x.Key.Name, x.Value.Item1, x.Value.Item2.Exception?.Message))
                .ToList();
            // Each failure is audited separately so its own exception message and the
            // New-or-Update action are kept.
            foreach (var (id, name, type, message) in failedImportGroups)
            {
                // The action is chosen from the operation type, for example an Update failure
                // becomes GroupEditedAD.
                await SendAudit(new List<(string, string)> { (id, name) },
                    "GroupNames",
                    type == TypeOperationResult.New ? SecurityLoggableAction.GroupCreatedAD : SecurityLoggableAction.GroupEditedAD,
                    ImportanceLevel.Error, "UserGroup", "Failed", message);
            }
        }

        public async Task AuditImportUsersResultAsync(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<Database.Entities.Identity.ZaldeTecUser>)> importUsers)
        {
            var successImportUsers = importUsers
                .Where(x => x.Value.Item1 == TypeOperationResult.New && x.Value.Item2.Status == StatusOperation.Success)
                .Select(x => (Id: x.Value.Item2.Result.Id, Name: x.Value.Item2.Result.UserName))
                .ToList();
            await SendAudit(successImportUsers, "UserNames", SecurityLoggableAction.NewUsersImportedFromAD, ImportanceLevel.Info, "User", "Success", "AD users were imported");

            var successUpdateUsers = importUsers
                .Where(x => x.Value.Item1 == TypeOperationResult.Update && x.Value.Item2.Status == StatusOperation.Success)
                .Select(x => (Id: x.Value.Item2.Result.Id, Name: x.Value.Item2.Result.UserName))
                .ToList();
            await SendAudit(successUpdateUsers, "UserNames", SecurityLoggableAction.UsersUpdatedFromAD, ImportanceLevel.Info, "User", "Success", "AD users were updated");

            // For failed users, the id is the directory entry's Sid rather than a stored user id,
            // since no saved user is read.
            var failedUsers = importUsers
                .Where(x => x.Value.Item2.Status == StatusOperation.Exception)
                .Select(x => (Id: x.Key.Sid, Name: x.Key.Name, Type: x.Value.Item1, x.Value.Item2.Exception.Message))
                .ToList();
            foreach (var failedUser in failedUsers)
            {
                // Failed users are logged under UserCreated or UserEdited, not the AD-specific
                // actions used for successes.
                await SendAudit(new List<(string, string)> { (failedUser.Id, failedUser.Name) },
                    "UserNames",
                    failedUser.Type == TypeOperationResult.New ? SecurityLoggableAction.UserCreated : SecurityLoggableAction.UserEdited,
                    ImportanceLevel.Error, "User", "Failed", failedUser.Message);
            }
        }
    }
}
