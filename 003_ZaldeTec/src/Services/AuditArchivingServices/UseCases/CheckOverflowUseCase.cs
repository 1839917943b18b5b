/*
 * Checks, for one log storage type, whether the log is about to overflow and, if so, sends a
 * notification email and records that email in the security audit. The current size is compared
 * with the configured maximum, converted from megabytes to bytes, and the result picks between a
 * close-to-overflow message and an overflow message. An audit record is written only when the
 * email service returns message details.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Messages;
using ZaldeTec.Core.Interfaces.Services.Emails;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices.UseCases
{
    /// <inheritdoc/>
    public class CheckOverflowUseCase : ILogStorageUseCase
    {
        private readonly ILogStoragesService _logStoragesService;
        private readonly IHistoryLogStorageSizesService _historyLogStorageSizesService;
        private readonly ILogger<CheckOverflowUseCase> _logger;
        private readonly IStringLocalizer<CheckOverflowUseCase> _localizer;
        private readonly IEmailInfoService _emailInfoService;
        private readonly IAuditService _auditService;

        /// <summary>
        /// Constructor
        /// </summary>
        public CheckOverflowUseCase(ILogStoragesService logStoragesService, IHistoryLogStorageSizesService historyLogStorageSizesService,
            ILogger<CheckOverflowUseCase> logger, IStringLocalizer<CheckOverflowUseCase> localizer, IEmailInfoService emailInfoService,
            IAuditService auditService)
        {
            _logStoragesService = logStoragesService;
            _historyLogStorageSizesService = historyLogStorageSizesService;
            _logger = logger;
            _localizer = localizer;
            _emailInfoService = emailInfoService;
            _auditService = auditService;
        }

        /// <inheritdoc/>
        public async Task ExecuteAsync(LogStorageType logStorageType, CancellationToken cToken = default)
        {
            // Nothing else runs, not even a size query, unless the storage service reports an
            // overflow coming.
            if (!await _logStoragesService.IsComingLogOverflowAsync(logStorageType))
                return;
            var currentLogStorageSize = await _logStoragesService.GetCurrentLogStorageSizeAsync(logStorageType);
            // The long literals make the product at least 64-bit: a maximum of 500 gives 500 ×
            // 1024 × 1024 = 524,288,000 bytes.
            var maxSize = _logStoragesService.GetMaxSize(logStorageType) * 1024L * 1024L; // Conversion from Mb to bytes
            // Cancellation is checked once here, after the size reads and before any email goes
            // out.
            cToken.ThrowIfCancellationRequested();
            EmailSentMessage? emailMessageInfo;
            // A size equal to the maximum already counts as overflow and takes the else branch.
            if (currentLogStorageSize < maxSize)
            {
                // The maximum allowed log storage size has not yet been exhausted.
                emailMessageInfo = await _emailInfoService
                    .SendMessageLogStorageCloseToOverflowAsync(maxSize, currentLogStorageSize, logStorageType, cToken);
            }
            else
            {
                // If the maximum allowed log storage size has been exhausted.
                emailMessageInfo = await _emailInfoService
                    .SendMessageLogStorageOverflowAsync(maxSize, currentLogStorageSize, logStorageType, cToken);
            }
            // A null result means no email details came back, so nothing is audited.
            if (emailMessageInfo is not null)
            {
                // The action follows the storage type on the returned message, not the parameter;
                // any type other than Tables or CefFile throws after the email was already sent.
                var securityLoggableAction = emailMessageInfo.LogStorageType switch
                {
                    LogStorageType.Tables => SecurityLoggableAction.TableLogIsCloseToOverflowNotificated,
                    LogStorageType.CefFile => SecurityLoggableAction.CefFileLogIsCloseToOverflowNotificated,
                    _ => throw new NotImplementedException("Does not set log storage type for logging Email."),
                };
                // Written at Info level with the result text Success; the description carries the
                // recipients and the full message body.
                await _auditService.AddSecurityAuditRecordAsync(securityLoggableAction, ImportanceLevel.Info, null, null, null, null, "Success",
                    $" An email message informing about the overflow log table was sent to the following addresses: {emailMessageInfo.EmailSetting}. " +
                    $"Text email message: {emailMessageInfo.MessageBody}");
            }
        }
    }
}
