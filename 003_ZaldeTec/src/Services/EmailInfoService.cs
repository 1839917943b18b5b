/*
 * Sends email alerts when log storage is close to or past its size limit. Each public method
 * builds a localized body from the limit, the current size (both in megabytes) and the lowercase
 * storage type, then passes it to SendMessage. SendMessage reads the security-log and SMTP
 * settings and returns null without sending when SMTP is disabled. Otherwise it mails every
 * configured recipient from the configured sender and logs the outcome. Cancellation reaches the
 * caller, other failures are only logged, and a record of the attempt is returned.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Messages;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Interfaces.Services.Emails;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Requests;

namespace ZaldeTec.Services;

public sealed class EmailInfoService : IEmailInfoService
{
    private readonly ISettingsService _settingsService;
    private readonly IMessageService<string, IMailMessageRequest<MemoryStream>> _messageService;
    private readonly ILogger<EmailInfoService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;


    public EmailInfoService(ISettingsService settingsService,
        IMessageService<string, IMailMessageRequest<MemoryStream>> messageService,
        ILogger<EmailInfoService> logger,
        IStringLocalizer<SharedResource> localizer)
    {
        _settingsService = settingsService;
        _messageService = messageService;
        _logger = logger;
        _localizer = localizer;
    }

    public Task<EmailSentMessage> SendMessageLogStorageCloseToOverflowAsync(long maxLogSize, long currentLogSize,
        LogStorageType storageLogType, CancellationToken cToken)
    {
        // The limit is shown with no decimals and the current size with one, so the alert reads
        // like "5" against "4.8".
        string title =
            _localizer["LogStorage.StorageCloseToOverflow", BytesToMBString(maxLogSize, 0), BytesToMBString(currentLogSize, 1), storageLogType.ToString().ToLower()];

        return SendMessage(title, currentLogSize, storageLogType, cToken);
    }

    /// <summary>
    /// overflowTime is not formatted here; it is inserted as given as the first argument of the
    /// localized text.
    /// </summary>
    public Task<EmailSentMessage> SendMessageLogStorageCloseToOverflowWithForecastAsync(string overflowTime, long maxLogSize, long currentLogSize,
        LogStorageType storageLogType, CancellationToken cToken)
    {
        string title =
            _localizer["LogStorage.StorageCloseToOverflowForecast", overflowTime, BytesToMBString(maxLogSize, 0), BytesToMBString(currentLogSize, 1), storageLogType.ToString().ToLower()];

        return SendMessage(title, currentLogSize, storageLogType, cToken);
    }

    public Task<EmailSentMessage> SendMessageLogStorageOverflowAsync(long maxLogSize, long currentLogSize,
        LogStorageType storageLogType, CancellationToken cToken)
    {
        string title =
            _localizer["LogStorage.StorageOverflow", BytesToMBString(maxLogSize, 0), BytesToMBString(currentLogSize, 1), storageLogType.ToString().ToLower()];

        return SendMessage(title, currentLogSize, storageLogType, cToken);
    }

    /// <summary>
    /// The messageBody argument is the localized text built by the caller, and it becomes the mail
    /// body while a fixed localized title is the subject.
    /// </summary>
    private async Task<EmailSentMessage?> SendMessage(string messageBody, long currentLogSize, LogStorageType storageLogType, CancellationToken cToken)
    {
        SecuritylogsSettings securityAuditSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();
        SMTPSettings smtpSettings = _settingsService.GetSettingsByGroup<SMTPSettings>();
        // When SMTP is disabled nothing is sent or logged, and null comes back instead of a
        // record.
        if (!smtpSettings.Enabled.GetValue<bool>())
        {
            return null;
        }
        try
        {
            // The stored list is split on commas only, so "a@x,b@y" gives two recipients, each
            // with the same placeholder display name.
            ICollection<ICorrespondent> to =
                securityAuditSettings.Emails.Value.Split(',').ToList().Select(e => new MailCorrespondent("name unknown", e)).ToList<ICorrespondent>();


            var senderMail = new MailCorrespondent(smtpSettings.FromName.Value, smtpSettings.From.Value);
            ICollection<ICorrespondent> sender = new List<ICorrespondent>(1) { senderMail };

            IMailMessageRequest<MemoryStream> messageRequest = new MailMessageRequest(
                _localizer["LogStorage.OverflowTitleInfo"],
                messageBody,
                sender,
                to,
                null,
                null,
                false);

            IOperationResult<string> result = await _messageService.SendMailAsync(messageRequest, cToken);
            if (result.Status == StatusOperation.Success)
            {
                _logger.LogInformation("{LogInfo}", $"An email about full of {storageLogType} was sent to the following addresses: {securityAuditSettings.Emails.Value}. Current storage size: {BytesToMBString(currentLogSize, 1)} bytes. Text email message: {messageBody}");
            }
            else
            {
                // Only an aborted result that carries an OperationCanceledException is rethrown,
                // and the catch below passes it on to the caller.
                if (result is not null && result.Status == StatusOperation.Aborted)
                {
                    if (result.Exception is not null and OperationCanceledException)
                    {
                        throw result.Exception;
                    }
                }
                _logger.LogError(result.Exception, $"Status sending message is {result.Status}.");
            }

        }
        catch (OperationCanceledException)
        {
            // Rethrowing keeps the cancellation from being logged as a send error by the general
            // catch that follows.
            throw;
        }
        catch (Exception e)
        {
            // Any other exception is logged and swallowed, so the record below is still returned.
            _logger.LogError(e, "An error occurs during the process of preparing and sending a message.");
        }
        // The record is built whether the send succeeded or failed, and it holds the raw recipient
        // setting and the body that was used.
        return new EmailSentMessage()
        {
            LogStorageType = storageLogType,
            EmailSetting = securityAuditSettings.Emails.Value,
            CurrentStorageSize = currentLogSize,
            MessageBody = messageBody
        };
    }


    /// <summary>
    /// Divides by 1024 twice, so 1572864 bytes with precision 1 gives "1.5". The current culture
    /// picks the decimal separator.
    /// </summary>
    private static string BytesToMBString(long bytes, int precision)
    {
        return (bytes / 1024d / 1024d).ToString($"f{precision}");
    }
}
