/*
 * Sends an email warning that a log storage has overflowed and returns a record of what was
 * attempted. Recipients come from the comma-separated security-log Emails setting, the sender from
 * SMTP settings, and the subject and body from localized resources. Errors while building or
 * sending the mail are logged and swallowed, so the caller gets an EmailSentMessage whether or not
 * delivery succeeded.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Messages;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Interfaces.Services.Emails;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Requests;
using ZaldeTec.Models.Logs;

namespace ZaldeTec.Services;

/// <inheritdoc cref="IEmailInfoService" />
public sealed class EmailInfoService : IEmailInfoService
{
	private readonly ISettingsService _settingsService;
	private readonly IMessageService<string, IMailMessageRequest<MemoryStream>> _messageService;
	private readonly ILogger<EmailInfoService> _logger;
	private readonly IStringLocalizer<LogStorage> _localizer;

	/// <inheritdoc cref="IEmailInfoService" />
	public EmailInfoService(ISettingsService settingsService,
		IMessageService<string, IMailMessageRequest<MemoryStream>> messageService,
		ILogger<EmailInfoService> logger,
		IStringLocalizer<LogStorage> localizer)
	{
		_settingsService = settingsService;
		_messageService = messageService;
		_logger = logger;
		_localizer = localizer;
	}

	/// <inheritdoc cref="IEmailInfoService" />
	public async Task<EmailSentMessage> SendMessageAboutOverflowLogStorageAsync(LogStorageType storageLogType, string overflowTime, long currentLogSize)
	{
		// Both settings reads sit outside the try block, so exceptions thrown here reach the
		// caller instead of being logged.
		SecuritylogsSettings securityAuditSettings = _settingsService.GetSettingsByGroup<SecuritylogsSettings>();
		SMTPSettings smtpSettings = _settingsService.GetSettingsByGroup<SMTPSettings>();
		// Stays empty in the returned record if an exception occurs before the body is localized.
		string messageBody = string.Empty;
		try
		{
			// Each comma-separated entry becomes one recipient with a fixed placeholder name;
			// Split does not trim, so spaces after commas remain part of the addresses.
			ICollection<ICorrespondent> correspondents = securityAuditSettings.Emails.Value
			.Split(',')
			.Select(e => new MailCorrespondent("name unknown", e))
			.ToList<ICorrespondent>();

			MailCorrespondent sender = new(smtpSettings.FromName.Value, smtpSettings.From.Value);

			ICollection<ICorrespondent> correspondentsFrom = new List<ICorrespondent> { sender };
			// The OverflowInfo template receives overflowTime and the lower-cased enum name as its
			// format arguments.
			messageBody = _localizer["OverflowInfo", overflowTime, storageLogType.ToString().ToLower()];

			MailMessageRequest mailMessageRequest = new(
				_localizer["OverflowTitleInfo"],
				messageBody,
				correspondentsFrom,
				correspondents,
				null);

			var operationResult = await _messageService.SendMailAsync(mailMessageRequest);
			// Only a Success status is logged as information; any other status is logged as an
			// error with the result's exception, without throwing.
			if (operationResult.Status == Core.Operations.StatusOperation.Success)
				_logger.LogInformation(
					$"An email about full of {storageLogType} was sent to the following addresses: {securityAuditSettings.Emails.Value}. Сurrent storage size: {currentLogSize} bytes. Text email message: {messageBody}");
			else
				_logger.LogError(operationResult.Exception, $"Status sending message is {operationResult.Status}.");
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"An error occurs during the process of preparing and sending a message.");
		}

		// EmailSetting holds the raw setting string, not the parsed recipient list.
		return new EmailSentMessage
		{
			LogStorageType = storageLogType,
			EmailSetting = securityAuditSettings.Emails.Value,
			CurrentStorageSize = currentLogSize,
			MessageBody = messageBody
		};
	}
}
