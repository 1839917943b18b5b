/*
 * Sends an email warning when a log storage is predicted to overflow, then writes a security audit
 * record of that email. The log storages service decides whether an overflow is coming and
 * supplies the current and maximum sizes. The history service turns the maximum size into a
 * predicted overflow time. Nothing is sent or recorded when no overflow is coming or when the
 * prediction fails.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Messages;
using ZaldeTec.Core.Interfaces.Services.Emails;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices.UseCases;

public class CheckOverflowUseCase : ILogStorageUseCase
{
    private readonly ILogStoragesService _logStoragesService;
    private readonly IHistoryLogStorageSizesService _historyLogStorageSizesService;
    private readonly ILogger<CheckOverflowUseCase> _logger;
    private readonly IStringLocalizer<CheckOverflowUseCase> _localizer;
    private readonly IEmailInfoService _emailInfoService;
    private readonly IAuditService _auditService;

    public CheckOverflowUseCase(ILogStoragesService logStoragesService, IHistoryLogStorageSizesService historyLogStorageSizesService,
        ILogger<CheckOverflowUseCase> logger, IStringLocalizer<CheckOverflowUseCase> localizer,
        IEmailInfoService emailInfoService, IAuditService auditService)
    {
        _logStoragesService = logStoragesService;
        _historyLogStorageSizesService = historyLogStorageSizesService;
        _logger = logger;
        _localizer = localizer;
        _emailInfoService = emailInfoService;
        _auditService = auditService;
    }

    public async Task ExecuteAsync(LogStorageType logStorageType)
    {
        if (await _logStoragesService.IsComingLogOverflowAsync(logStorageType))
        {
            // Dividing by 1024 twice turns bytes into MiB. The email call multiplies the figure
            // back by 1024 * 1024, so the email service receives a size in bytes.
            var currLogStorageSize = _logStoragesService.GetCurrentLogStorageSize(logStorageType) / 1024 / 1024; // MiB
            var maxLogStorageSize = await _logStoragesService.GetMaxSizeAsync(logStorageType);
            var predictedOverflowStorageLogTimeResult =
                await _historyLogStorageSizesService.GetPredictedOverflowStorageLogTimeAsync(logStorageType, maxLogStorageSize);

            // A failed prediction is logged with its exception and ends the check, so neither an
            // email nor an audit record is produced.
            if (predictedOverflowStorageLogTimeResult.Status != StatusOperation.Success)
            {
                _logger.LogError(predictedOverflowStorageLogTimeResult.Exception, _localizer["ErrorGettingOverflowTime"]);
                return;
            }

            // The predicted time is formatted with the current culture, so the month name in the
            // message follows that culture.
            var sentEmail = await _emailInfoService.SendMessageAboutOverflowLogStorageAsync(
                logStorageType,
                predictedOverflowStorageLogTimeResult.Result.ToString("dd MMMM yyyy, hh:mm"),
                currLogStorageSize * 1024 * 1024);

            SecurityLoggableAction securityLoggableAction;

            // The audit action is chosen from the storage type carried back in the email result,
            // not from the method parameter. MSSQL and Clickhouse each map to their own action.
            switch (sentEmail.LogStorageType)
            {
                case LogStorageType.MSSQL:
                    securityLoggableAction = SecurityLoggableAction.SendedEmailAboutOverflowMSSQLLogsTable;
                    break;
                case LogStorageType.Clickhouse:
                    securityLoggableAction = SecurityLoggableAction.SendedEmailAboutOverflowClickhouseLogsTable;
                    break;
                default:
                    // Any other type throws after the email has already been sent, so no audit
                    // record is written. Under the orchestrator, the remaining use cases and types
                    // are then skipped.
                    throw new NotImplementedException("Does not set log storage type for logging Email.");
            }

            // The audit text is built entirely from the email result: the recipient setting, the
            // size in bytes and the full message body.
            await _auditService.AddSecurityAuditRecordAsync(securityLoggableAction,
                additionalInfo: $" An email message informing about the overflow log table was sent to the following addresses: {sentEmail.EmailSetting}. " +
                                $"Current storage size: {sentEmail.CurrentStorageSize} bytes. " +
                                $"Text email message: {sentEmail.MessageBody}");
        }
    }
}
