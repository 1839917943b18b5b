/*
 * Declares the auditing contract, covering several kinds of records. These are simple operation
 * records that return an int, event records, security records with changed parameters, and
 * log-clearing records. The contract also tracks user entry and exit, logs entity changes, and
 * describes the current HTTP context. Most members are asynchronous and return Task.
 */
using ZaldeTec.Audit.DTOs;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Audit.Services.Interfaces
{
    /// <summary>
    /// Контракт операций журналирования
    /// </summary>
    public interface IAuditService
    {
        /// <summary>
        /// Журналирование простых операций
        /// </summary>
        /// <param name="actionSection">Раздел, т.е. сущность</param>
        Task<int> AddAuditRecordAsync(string userName, LoggableAction action, string actionSection, string entityId, string entityName, string comment, StatusOperation statusOperation);

        /// <summary>
        /// Takes the object id as object, so callers can pass any id type; the overload below
        /// carries the same event data in one DTO.
        /// </summary>
        Task AddEventAuditRecordAsync(LoggableAction action, string operationObject, string operationObjectName, object operationObjectId, string operationResult, string message);
        Task AddEventAuditRecordAsync(EventAuditRecordDto eventRecordDto);
        /// <summary>
        /// Unlike AddSecurityAuditRecordAsync, takes no importance level, operation result or
        /// cancellation token; the user, server name and client address are optional and default to
        /// null.
        /// </summary>
        Task AddSecurityAuditRecordErrorAsync(SecurityLoggableAction action, string operationObject, string operationObjectName, string operationObjectAddress, List<ChangedParameterRecord> changedParametersData, string message, ZaldeTecUser user = null, string serverName = null, string clientAddress = null);
        /// <summary>
        /// The user, server name and client address default to null; the default cToken means the
        /// call cannot be cancelled.
        /// </summary>
        Task AddSecurityAuditRecordAsync(SecurityLoggableAction action, ImportanceLevel importanceLevel, string operationObject, string operationObjectName, string operationObjectAddress, List<ChangedParameterRecord> changedParametersData, string operationResult, string message, ZaldeTecUser user = null, string serverName = null, string clientAddress = null, CancellationToken cToken = default);

        /// <summary>
        /// Returns a Task despite lacking the Async suffix, so callers should still await it.
        /// </summary>
        /// <summary>
        /// Records a run that cleared (archived and deleted) log records, with its outcome.
        /// </summary>
        Task RegisterClearLogEventAsync(string operationObject, string operationObjectName, LogsArchivedResultModel logsArchived, StatusOperation status, string message, CancellationToken cToken = default);

        /// <summary>
        /// Identifies the record by user id, whereas SetExitTimeToAuditRecordAsync identifies it by
        /// a numeric record id.
        /// </summary>
        Task CloseUserEntryAuditRecord(string userId);
        Task SetExitTimeToAuditRecordAsync(int recordId);


        /// <summary>
        /// Synchronous and returns nothing; the entity is passed untyped as object, together with
        /// its ChangeType.
        /// </summary>
        void AddUserAuditLogs(object entity, ChangeType changeType);
        string GetHttpContextInfoMessage();
    }
}
