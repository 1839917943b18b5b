/*
 * Carries one event audit entry: the action, object details, a process type that defaults to
 * Ordinary, and an optional user token used for background work.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Enums.LoggableActions;

namespace ZaldeTec.Audit.DTOs;

public record EventAuditRecordDto(
    LoggableAction Action,
    string OperationObject,
    OperationInformationDto OperationInformation,
    ProcessType ProcessType = ProcessType.Ordinary,
    string? UserToken = null);
