/*
 * Writes security audit records for the outcome of importing Active Directory groups and users.
 * Each public method takes a map from each AD entry to its operation type and result. It sends one
 * combined record for all successful creates, one for all successful updates, and then one
 * high-importance record for each failed entry. Every record goes through SendAudit, which joins
 * the entries into comma-separated strings and forwards them to IAuditService. The calls are
 * awaited one after another.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DTOs.DataProtection;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Models.IdentityModel;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers
{
    public sealed class ImportAuditHelper
    {
        private readonly IAuditService _auditService;

        public ImportAuditHelper(IAuditService auditService)
        {
            _auditService = auditService;
        }

        /// <summary>
        /// Joins the pairs' second elements with ", " into objectId and the changed-parameter
        /// value, and joins the first elements into name. For example, [("a","1"),("b","2")] gives
        /// "1, 2" and "a, b". The Any guard matters because Aggregate throws on an empty sequence,
        /// so an empty list writes no record.
        /// </summary>
        private Task SendAudit(List<(string, string)> list, string changedParameterName, SecurityLoggableAction actionAudit, ImportanceLevel levelAudit, 
            string operationObject, string operationResult, string? message = null)
        {
            if (list.Any())
            {
                var ids = list.Select(x => x.Item2).Aggregate((a, b) => $"{a}, {b}");
                var names = list.Select(x => x.Item1).Aggregate((a, b) => $"{a}, {b}");

                var changedParameters = new List<ChangedParameterRecord>()
                {
                    new ChangedParameterRecord()
                    {
                        ParameterName = changedParameterName,
                        Value = ids
                    }
                };
                return _auditService.AddSecurityAuditRecordAsync(actionAudit, levelAudit, operationObject,
                    objectId: ids, name: names, changedParameters, operationResult, message);
            }
            return Task.CompletedTask;
        }

        public async Task AuditImportGroupResult(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)> importGroups)
        {
            // Only entries whose status is Success and whose type is Create count here. The pair
            // is built from the returned DTO's Id and Name, not from the AD entry.
            var successImportList = importGroups.Where(x => x.Value.Item1 == TypeOperationResult.Create && x.Value.Item2.Status == Core.Operations.StatusOperation.Success).Select(x => (x.Value.Item2.Result.Id.ToString(), x.Value.Item2.Result.Name)).ToList();
            // nameof yields the literal "GroupNames" as the changed-parameter name. The record is
            // skipped when nothing was created.
            await SendAudit(successImportList, changedParameterName: nameof(SiteContext.GroupNames), SecurityLoggableAction.ImportGroup, ImportanceLevel.Normal,
                "UserGroup", "Success", "AD groups were imported");

            var successUpdateList = importGroups.Where(x => x.Value.Item1 == TypeOperationResult.Update && x.Value.Item2.Status == Core.Operations.StatusOperation.Success).Select(x => (x.Value.Item2.Result.Id.ToString(), x.Value.Item2.Result.Name)).ToList();
            await SendAudit(successUpdateList, changedParameterName: nameof(SiteContext.GroupNames), SecurityLoggableAction.UpdateGroup, ImportanceLevel.Normal,
                "UserGroup", "Success", "AD groups were updated");

            // Failures are collected whatever their operation type and are identified by the AD
            // entry's Sid and Name rather than by the result. Statuses other than Success and
            // Error are not audited anywhere.
            var errorList = importGroups.Where(x => x.Value.Item2.Status == Core.Operations.StatusOperation.Error).Select(x => new
            {
                Id = x.Key.Sid,
                Name = x.Key.Name,
                Type = x.Value.Item1,
                Message = x.Value.Item2.Exception.Message
            }).ToList();
            foreach (var item in errorList)
            {
                // Each failure gets its own High-importance record. Create maps to ImportGroup and
                // every other type maps to UpdateGroup, with the exception message used as the
                // audit message.
                await SendAudit(list: new List<(string, string)>() { (item.Id, item.Name) }, changedParameterName: nameof(SiteContext.GroupNames),
                    actionAudit: item.Type == TypeOperationResult.Create ? SecurityLoggableAction.ImportGroup : SecurityLoggableAction.UpdateGroup,
                    levelAudit: ImportanceLevel.High, "UserGroup", "Failed", item.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as for groups. Success records use CreateUser and EditUser, while
        /// failure records use ImportUser and UpdateUser.
        /// </summary>
        public async Task AuditImportUsersResult(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)> importUsers)
        {
            var successImportList = importUsers.Where(x => x.Value.Item1 == TypeOperationResult.Create && x.Value.Item2.Status == Core.Operations.StatusOperation.Success).Select(x => (x.Value.Item2.Result.Id, x.Value.Item2.Result.UserName)).ToList();
            await SendAudit(successImportList, changedParameterName: nameof(SiteContext.UserNames), SecurityLoggableAction.CreateUser, ImportanceLevel.Normal,
                "User", "Success", "AD users were imported");

            var successUpdateList = importUsers.Where(x => x.Value.Item1 == TypeOperationResult.Update && x.Value.Item2.Status == Core.Operations.StatusOperation.Success).Select(x => (x.Value.Item2.Result.Id, x.Value.Item2.Result.UserName)).ToList();
            await SendAudit(successUpdateList, changedParameterName: nameof(SiteContext.UserNames), SecurityLoggableAction.EditUser, ImportanceLevel.Normal,
                "User", "Success", "AD users were updated");

            var errorList = importUsers.Where(x => x.Value.Item2.Status == Core.Operations.StatusOperation.Error).Select(x => new
            {
                Id = x.Key.Sid,
                Name = x.Key.Name,
                Type = x.Value.Item1,
                Message = x.Value.Item2.Exception.Message
            }).ToList();
            foreach (var item in errorList)
            {
                // A failed Create is logged as ImportUser and any other type as UpdateUser, at
                // High importance and with the exception message.
                await SendAudit(list: new List<(string, string)>() { (item.Id, item.Name) }, changedParameterName: nameof(SiteContext.UserNames),
                    actionAudit: item.Type == TypeOperationResult.Create ? SecurityLoggableAction.ImportUser : SecurityLoggableAction.UpdateUser,
                    levelAudit: ImportanceLevel.High, "User", "Failed", item.Message);
            }
        }
    }
}
