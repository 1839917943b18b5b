/*
 * Declares the audit contract: adding general, event and security audit records, closing a user's
 * entry record, setting an exit time, logging user entity changes, and building a message from the
 * current HTTP context.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DTOs.AuditDTOs;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Audit.DTOs;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Services.Interfaces
{
    public interface IAuditService
    {
        /// <summary>
        /// The only add method that returns a value. It returns an int, the same type
        /// SetExitTimeToAuditRecordAsync takes as recordId.
        /// </summary>
        Task<int> AddAuditRecordAsync(string userName, LoggableAction action, string actionSection, string entityId, string entityName, string comment, StatusOperation statusOperation);

        Task AddEventAuditRecordAsync(LoggableAction action, string operationObject, string operationObjectName, object operationObjectId, string operationResult, string message);

        Task AddEventAuditRecordAsync(EventAuditRecordDto eventRecordDto);

        /// <summary>
        /// Unlike AddSecurityAuditRecordAsync, this error variant takes no importance level and no
        /// operation result string. In both methods, user, serverName and clientAddress default to
        /// null.
        /// </summary>
        Task AddSecurityAuditRecordErrorAsync(SecurityLoggableAction action, string operationObject,
            string operationObjectName, string operationObjectAddress, IList<ChangedParameterRecord> changedParametersData,
            string message, ZaldeTecUser? user = null, string? serverName = null, string? clientAddress = null);

        Task AddSecurityAuditRecordAsync(SecurityLoggableAction action, ImportanceLevel importanceLevel, string operationObject, string? operationObjectName,
            string? operationObjectAddress, IList<ChangedParameterRecord> changedParametersData, string operationResult, string message,
            ZaldeTecUser? user = null, string? serverName = null, string? clientAddress = null);

        Task CloseUserEntryAuditRecord(string userId);
        Task SetExitTimeToAuditRecordAsync(int recordId);
        /// <summary>
        /// Synchronous, and takes the entity as object, so an entity of any type can be passed.
        /// </summary>
        void AddUserAuditLogs(object entity, ChangeType changeType);

        string GetHttpContextInfoMessage();
    }
}
