/*
 * Writes four kinds of audit rows through one shared database context: session records with entry
 * and exit times, security records that are also emitted as CEF log lines, event records for user
 * actions, and per-property change logs for tracked entities. The acting user comes from an
 * explicit argument, a stored access token or the current HTTP request identity. A user name is
 * mapped to an id through the user manager, and the name itself is used when no user is found. The
 * record-writing methods save immediately, except AddUserAuditLogs, which only stages its row for
 * the caller's save.
 */
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Audit.DTOs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Interfaces.LogStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.SerializationTypes;
using ZaldeTec.Core.SerializationTypes;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace ZaldeTec.Audit.Services;

/// <summary>
/// The service is registered as scoped, so one instance and its context serve a scope. Each
/// SaveChangesAsync call here also commits any other changes pending in that context.
/// </summary>
internal sealed class AuditService : IAuditService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly UserManager<ZaldeTecUser> _userManager;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<IAuditService> _logger;

        public AuditService(ZaldeTecDatabaseContext db, UserManager<ZaldeTecUser> userManager, IHttpContextAccessor httpContextAccessor, ILogger<IAuditService> logger)
        {
            this._db = db;
            this._userManager = userManager;
            this._httpContextAccessor = httpContextAccessor;
            this._logger = logger;
        }
        /// <summary>
        /// Returns the user's id. When the lookup throws or finds nobody, the name itself is
        /// returned as the id, and a null name gives null.
        /// </summary>
        private async Task<string> GetUserIdByNameAsync(string userName)
        {
            ZaldeTecUser? user = null;
            try
            {
                user = await _userManager.FindByNameAsync(userName);
            }
            catch (Exception)
            {
                
            }
            return user?.Id??userName;
        }


        /// <summary>
        /// Записывает в базу данных, по указанному действию, запись, возвращает id
        /// </summary>
        /// <param name="action">Вид действия</param>
        /// <param name="actionSection">Вид секции, к которой относится действие</param>
        /// <param name="entityId">Сущность, к которой относится сущность</param>
        /// <param name="comment">Комментарий</param>
        /// <param name="statusOperation">Обновлено или установлено</param>
        /// <returns>Возвращает id записи в таблице логгирования</returns>
        public async Task<int> AddAuditRecordAsync(string userName, LoggableAction action, string actionSection, string entityId,
            string entityName, string comment, StatusOperation statusOperation)
        {
            // Opens a session record with no exit time. The returned id is what
            // SetExitTimeToAuditRecordAsync(int) takes later to close it.
            var auditRecord = new AuditRecord();

            var userId = await GetUserIdByNameAsync(userName);
            auditRecord.UserId = userId;
            auditRecord.UserName = userName;
            // Every record this class stores is stamped in UTC.
            auditRecord.ActionTime = DateTime.UtcNow;
            auditRecord.Action = action;
            auditRecord.Section = actionSection;
            auditRecord.EntityId = entityId;
            auditRecord.Comment = comment;
            auditRecord.EntityName = entityName;
            auditRecord.AccessStatus = statusOperation;

            _db.Add(auditRecord);
            await _db.SaveChangesAsync();

            // Id holds the key generated by the save above; read before the save, it would still
            // be the default value.
            return auditRecord.Id;
        }


        /// <summary>
        /// Closes a session record by id. It throws NullReferenceException when no record has that
        /// id, instead of ignoring the call.
        /// </summary>
        public async Task SetExitTimeToAuditRecordAsync(int recordId)
        {
            AuditRecord AuditRecord = (await _db.AuditRecords.FindAsync(recordId)) ??
                                      throw new NullReferenceException($"Record with id {recordId} not found");
            await SetExitTimeToAuditRecordAsync(AuditRecord);
        }


        /// <summary>
        /// Stamps the exit time on an already tracked record. The save commits it together with
        /// anything else pending in the context.
        /// </summary>
        private Task<int> SetExitTimeToAuditRecordAsync(AuditRecord auditRecord)
        {
            auditRecord.ExitTime = DateTime.UtcNow;
            return _db.SaveChangesAsync();
        }


        /// <summary>
        /// Logs a log-cleanup run as a security record with no object address, no changed
        /// parameters and no explicit user, so the subject comes from the request or the fallbacks.
        /// For example, the message "Done." with 120 records yields text starting "Done. Records:
        /// 120, lifetime:".
        /// </summary>
        public Task RegisterClearLogEventAsync(string operationObject, string operationObjectName,
            LogsArchivedResultModel logsArchived, StatusOperation status, string message, CancellationToken cToken = default)
        {
            // A failed run is an error entry; the message carries the count and lifetime applied.
            ImportanceLevel importanceLevel = status == StatusOperation.Success ? ImportanceLevel.Info : ImportanceLevel.Error;
            return AddSecurityAuditRecordAsync(SecurityLoggableAction.LogsArchivedAndDeleted, importanceLevel, operationObject, operationObjectName, null,
                null, status == StatusOperation.Success ? "Success" : "Failed",
                $"{message} Records: {logsArchived.RecordsCount}, lifetime: {logsArchived.LogsLifetime}.", cToken: cToken);
        }

        /// <summary>
        /// Shortcut for a failed operation: the level is fixed to Error and the result to "Failed".
        /// The default cancellation token is used.
        /// </summary>
        public Task AddSecurityAuditRecordErrorAsync(SecurityLoggableAction action,
            string operationObject, string operationObjectName, string operationObjectAddress,
            List<ChangedParameterRecord>? changedParametersData, string message,
            ZaldeTecUser? user = null, string? serverName = null, string? clientAddress = null)
        {
            return AddSecurityAuditRecordAsync(action, ImportanceLevel.Error, operationObject, operationObjectName, operationObjectAddress,
                changedParametersData, "Failed", message, user, serverName, clientAddress);
        }

        /// <summary>
        /// Resolves who and where, builds the record, writes it as a CEF line to the logger and the
        /// current trace activity, then saves it. The log line is emitted before the save, so it
        /// exists even when the save fails.
        /// </summary>
        public async Task AddSecurityAuditRecordAsync(SecurityLoggableAction action, ImportanceLevel importanceLevel,
            string operationObject, string operationObjectName, string operationObjectAddress,
             List<ChangedParameterRecord>? changedParametersData, string operationResult, string message,
            ZaldeTecUser? user = null, string? serverName = null, string? clientAddress = null, CancellationToken cToken = default)
        {
            string? userId = null;
            string? userName = null;

            if (user is not null)
            {
                userId = user.Id;
                userName = user.UserName;
            }

            // Request data only fills gaps: an explicit user, server name or client address passed
            // in is kept.
            if (_httpContextAccessor.HttpContext is not null)
            {
                if (user is null)
                {
                    // An anonymous identity has a null name, which yields a null id here; the
                    // fallbacks below then replace both.
                    userName = _httpContextAccessor.HttpContext.User.Identity!.Name;
                    userId = await GetUserIdByNameAsync(userName!);
                }

                if (serverName is null)
                {
                    // The host name is looked up only inside a request. Outside one, the server
                    // name stays null unless it was passed in.
                    serverName = Dns.GetHostName();
                }
                if (clientAddress is null)
                {
                    // RemoteIpAddress may be null, which leaves the CEF src value empty.
                    clientAddress = _httpContextAccessor.HttpContext.Connection.RemoteIpAddress?.ToString();
                }
            }

            // For work outside a request with no user, a fixed product name becomes the subject
            // and "System" the id.
            if (userName is null)
            {
                userName = "ZALDETEC";
            }

            if (userId is null)
            {
                userId = "System";
            }

            SecurityAuditRecord securityAuditRecord = new SecurityAuditRecord
            {
                Action = action,
                ActionTime = DateTime.UtcNow,
                ImportanceLevel = importanceLevel,
                OperationSubject = userName,
                OperationSubjectAddress = userId,
                OperationObject = operationObject,
                OperationObjectName = operationObjectName,
                OperationObjectAddress = operationObjectAddress,
                ClientAddress = clientAddress,
                ServerName = serverName,
                OperationResult = operationResult,
                Message = message,
            };


            // With no list, ChangedParameters stays unset. An empty list serializes to [], and
            // CEFMessage skips that as well.
            if (changedParametersData is not null)
            {
                securityAuditRecord.ChangedParameters = System.Text.Json.JsonSerializer.Serialize(changedParametersData, JsonSerializerOptionsPresets.CyrillicAllowedEncoder);
            }
            

            // Warn and Error map to the matching logger levels; every other importance level logs
            // as Information.
            LogLevel logLevel = importanceLevel switch
            {
                ImportanceLevel.Warn => LogLevel.Warning,
                ImportanceLevel.Error => LogLevel.Error,
                _ => LogLevel.Information,
            };

            // The line is built from the unsaved record, so the CEF text carries no database id.
            string cefMessage = CEFMessage(securityAuditRecord);

            _logger.Log(logLevel, cefMessage);

            // Adds the same line to the active tracing activity, if one exists; otherwise nothing
            // happens.
            Activity.Current?.AddEvent(new ActivityEvent(cefMessage));

            _db.Add(securityAuditRecord);
            // Only this save receives the cancellation token.
            await _db.SaveChangesAsync(cToken);
        }



        /// <summary>
        /// Writes a record only inside a request whose headers contain Referer, which is taken as a
        /// browser call. Requests without that header store nothing.
        /// </summary>
        public async Task AddEventAuditRecordAsync(LoggableAction action, string operationObject, string? operationObjectName,
        object? operationObjectId, string operationResult, string? message)
        {
            string? userId;
            string? userName;
            bool isBrowser = false;

            if (_httpContextAccessor.HttpContext is not null)
            {
                userId = await GetUserIdByNameAsync(_httpContextAccessor.HttpContext!.User.Identity!.Name!);
                userName = _httpContextAccessor.HttpContext.User.Identity!.Name;
                isBrowser = _httpContextAccessor.HttpContext.Request.Headers.ContainsKey("Referer");
            }
            else
            {
                userId = "System";
                userName = userId;
            }

			if (isBrowser)
			{
				var eventAuditRecord = new EventAuditRecord
				{
					Action = action,
					ActionTime = DateTime.UtcNow,
					UserId = userId,
					UserName = userName,
					OperationObject = operationObject,
					OperationObjectId = operationObjectId?.ToString(),
					OperationObjectName = operationObjectName,
					OperationResult = operationResult,
					Message = message
				};

				_db.Add(eventAuditRecord);
				await _db.SaveChangesAsync();
			}
		}


        /// <summary>
        /// Chooses the actor by process type. A Background call resolves it from a non-blocked
        /// access token, and an Ordinary call from the request identity.
        /// </summary>
        public async Task AddEventAuditRecordAsync(EventAuditRecordDto eventRecordDto)
        {
            string? userId = null;
            string? userName = null;
            bool isBrowser = false;

            if (eventRecordDto.ProcessType == ProcessType.Background && !string.IsNullOrEmpty(eventRecordDto.UserToken))
            {
                // The token row is only read, so it is not tracked. A missing or blocked token
                // leaves both the id and the name null.
                var userToken = await _db.EvvivioUserTokens
               .AsNoTracking()
               .FirstOrDefaultAsync(x => x.AccessToken == eventRecordDto.UserToken && x.IsBlocked == false);
				
				if (userToken is not null)
				{
					userId = userToken.UserId;
					// A token whose user no longer exists keeps its user id but gets a null name.
					var user = userId != null ? await _userManager.FindByIdAsync(userId) : null;
					userName = user?.UserName;
				}
			}
            else if (eventRecordDto.ProcessType == ProcessType.Ordinary && _httpContextAccessor.HttpContext is not null)
            {
                userId = await GetUserIdByNameAsync(_httpContextAccessor.HttpContext!.User.Identity!.Name!);
                userName = _httpContextAccessor.HttpContext.User.Identity!.Name;
                isBrowser = _httpContextAccessor.HttpContext.Request.Headers.ContainsKey("Referer");
            }

            // Background calls are always recorded. Any other call is recorded only when it came
            // from a request carrying a Referer header.
            if (eventRecordDto.ProcessType != ProcessType.Background && !isBrowser)
            {
                return;
            }

            // The System fallback applies only when both values are null, so a token with a
            // missing user keeps its id and a null name.
            if (userId is null && userName is null)
            {
                userId = "System";
                userName = userId;
            }
            var eventAuditRecord = new EventAuditRecord
            {
                Action = eventRecordDto.Action,
                ActionTime = DateTime.UtcNow,

                UserId = userId,
                UserName = userName,
                OperationObject = eventRecordDto.OperationObject,
                OperationObjectId = eventRecordDto.OperationInformation.OperationObjectId,
                OperationObjectName = eventRecordDto.OperationInformation.OperationObjectName,
                OperationResult = eventRecordDto.OperationInformation.OperationResultMessage,
                Message = eventRecordDto.OperationInformation.AdditionalMessage
            };

            _db.Add(eventAuditRecord);
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Finds the user's newest still-open record in section "System" with action value 0 and
        /// stamps its exit time. If none is open, nothing changes.
        /// </summary>
        public async Task CloseUserEntryAuditRecord(string userId)
        {
            var auditRecord = await _db.AuditRecords.Where(x => x.UserId == userId
            && x.Section == "System" && x.Action == 0 && x.ExitTime == null).OrderByDescending(x => x.ActionTime).FirstOrDefaultAsync();

            if (auditRecord != null)
            {
                await SetExitTimeToAuditRecordAsync(auditRecord);
            }
        }

        /// <summary>
        /// Формирование сообщения в формате Common Event Format
        /// </summary>
        public string CEFMessage(SecurityAuditRecord securityAuditRecord)
        {
            // Collects extra extension fields before the line is built: duser only for
            // ArchiveBIModelExecute, and changedParameters only for actions that require it.
            var fields = new List<CEFField>();
            SecurityLoggableAction actionType = securityAuditRecord.Action;


            if (actionType == SecurityLoggableAction.ArchiveBIModelExecute)
            {
                // For this action, the object name is reported as the duser field.
                if (securityAuditRecord.OperationObjectName is { } operationObjectName && !string.IsNullOrEmpty(operationObjectName))
                {
                    var deviceUserNameField = new LogField { FieldValue = operationObjectName, FieldName = "duser" };
                    fields.Add(new CEFField(deviceUserNameField));
                }

            }

            string? changedParametersString = securityAuditRecord.ChangedParameters;

            // "[]" is the serialized empty list, so an empty change set adds no field.
            if (actionType.DoesNeedChangeParameters() && !string.IsNullOrEmpty(changedParametersString) && changedParametersString != "[]")
            {
                // Regex.Unescape turns escape sequences in the stored JSON back into characters;
                // CEFField then applies CEF escaping to the result.
                changedParametersString = Regex.Unescape(changedParametersString);
                var paramsField = new LogField { FieldValue = changedParametersString, FieldName = "changedParameters" };
                fields.Add(new CEFField(paramsField));
            }

            // Nullable record values are passed with !. CEFParser skips empty result and object
            // values, and its escapers pass null through, so a missing value becomes empty text.
            var cefMessage = new CEFParser("1.0",
                                        securityAuditRecord.ServerName!,
                                        CEFParser.VENDOR,
                                        CEFParser.PRODUCT,
                                        securityAuditRecord.Action.ToString()!,
                                        securityAuditRecord.OperationResult!,
                                        securityAuditRecord.Message!,
                                        (int)securityAuditRecord.ImportanceLevel,
                                        securityAuditRecord.OperationSubject!,
                                        securityAuditRecord.OperationObject!,
                                        securityAuditRecord.OperationObjectName!,
                                        securityAuditRecord.OperationObjectAddress!,
                                        securityAuditRecord.ClientAddress!,
                                        fields);

            // Each read of this property stamps the current local time into the header.
            return cefMessage.CEFMessage;
        }



        /// <summary>
        /// Добавляет записи о действиях над пользователями в аудит базу
        /// </summary>
        /// <param name="entity">определения изменений</param>
        /// <param name="changeType">тип изменения</param>
		public void AddUserAuditLogs(object entity, ChangeType changeType)
        {
            // The entry supplies current and original property values. The change type comes from
            // the caller, not from the entry's state.
            EntityEntry entityEntry = _db.Entry(entity);
            // Null outside a request; ModifiedBy is then empty (the column takes no null).
            string? username = _httpContextAccessor?.HttpContext?.User.Identity?.Name;

            // Null means no auditable property qualified, so nothing is staged.
            UsersAuditLog? logEntry = CreateLog(entityEntry, username, changeType);

            if (logEntry != null)
            {
              // The row is only staged here and is written by the caller's next SaveChanges.
              // Calling this before that save puts the log into the same save as the entity
              // change.
              _db.UsersAuditLogs.Add(logEntry);
            }
        }

        /// <summary>
        /// Appends one segment per qualifying auditable property. For example, Email changed from
        /// a@x to b@x gives "Name [Email] Origin [a@x] Current [b@x] ". Added entries list current
        /// values, and Deleted entries list original values.
        /// </summary>
        private static UsersAuditLog? CreateLog(EntityEntry entry, string? username, ChangeType changeType)
        {
            int changes = 0;
            string? EntityId = null;
            StringBuilder changesString = new();

            foreach (PropertyEntry property in entry.Properties)
            {
                if (property.IsAuditable())
                {
                    switch (changeType)
                    {
                        case ChangeType.Added:
                            changesString.Append(string.Format("Name [{0}] Current [{1}] ",
                                property.Metadata.Name, property.CurrentValue));
                            changes++;
                            break;
                        case ChangeType.Deleted:
                            changesString.Append(string.Format("Name [{0}] Origin [{1}] ", property.Metadata.Name, property.OriginalValue));
                            changes++;
                            break;
                        case ChangeType.Modified:
                            // The values are compared with Equals on the original value, so boxed
                            // values with equal content count as unchanged.
                            if (property.OriginalValue != null && !property.OriginalValue.Equals(property.CurrentValue))
                            {
                                changesString.Append(string.Format("Name [{0}] Origin [{1}] Current [{2}] ",
                                    property.Metadata.Name, property.OriginalValue, property.CurrentValue));
                                changes++;
                            }
                            break;
                    }
                }

                // This check runs for every property, auditable or not. If several properties
                // match, the last one wins.
                if (property.IsEntityIdKey())
                {
                    EntityId = (string)property.CurrentValue;
                }
            }

            // An entity with no auditable property produces no row, even when it was Added or
            // Deleted.
            if (changes == 0)
            {
                return null;
            }

            // Without an entity-id property, the current value of the first primary-key property
            // is used as the id.
            var log = new UsersAuditLog
            {
                ActionType = changeType.ToString(),
                EntityId = EntityId ?? (entry.Properties.First(p => p.Metadata.IsPrimaryKey()).CurrentValue)?.ToString(),
                EntityName = entry.Metadata.ClrType.Name,
                ModifiedBy = username ?? string.Empty,
                DateModified = DateTime.UtcNow,
                Changes = changesString.ToString()
            };

			return log;
        }


        public string? GetHttpContextInfoMessage()
        {
            HttpContext? httpContext = _httpContextAccessor.HttpContext;

            if (httpContext is null)
            {
                return string.Empty;
            }

            var requestPath = httpContext.Request.Path.Value;
            // A header with several values prints them comma-separated, through
            // StringValues.ToString.
            var headers = string.Join("\n", httpContext.Request.Headers.Select(s => ($"{s.Key}:{s.Value}")));

            return $"Path: {requestPath}\nHeaders: {headers}";
        }
    }
