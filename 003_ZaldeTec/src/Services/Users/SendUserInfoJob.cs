using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Requests;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Users;

/// <inheritdoc cref="ISendUserInfoJob"/>
public sealed class SendUserInfoJob : ISendUserInfoJob
{
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IUserGroupRelationshipsService _groupService;
    private readonly ISettingsService _settingsService;
    private readonly IMessageService<string, IMailMessageRequest<MemoryStream>> _messageService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<SendUserInfoJob> _logger;

    public SendUserInfoJob(UserManager<ZaldeTecUser> userManager,
        IUserGroupRelationshipsService groupService,
        ISettingsService settingsService,
        IMessageService<string, IMailMessageRequest<MemoryStream>> messageService,
        IStringLocalizer<SharedResource> localizer,
        ILogger<SendUserInfoJob> logger)
    {
        _userManager = userManager;
        _groupService = groupService;
        _settingsService = settingsService;
        _messageService = messageService;
        _localizer = localizer;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task ExecuteAsync(string userId)
    {
        SMTPSettings smtpSettings = _settingsService.GetSettingsByGroup<SMTPSettings>();
        // With outgoing mail disabled nothing is sent, as for the other system mails.
        if (!smtpSettings.Enabled.GetValue<bool>())
        {
            return;
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            _logger.LogWarning("The user \"{userId}\" was not found, the user info mail was not sent.", userId);
            return;
        }

        if (string.IsNullOrEmpty(user.Email))
        {
            return;
        }

        var groupNames = await _groupService.GetUserGroupNames(user.Id);
        var message = string.Join(Environment.NewLine,
            $"{_localizer["UserName"]}: {user.UserName}",
            $"{_localizer["DisplayName"]}: {user.DisplayName}",
            $"{_localizer["Email"]}: {user.Email}",
            $"{_localizer["Groups"]}: {string.Join(", ", groupNames)}",
            $"{_localizer["IsActive"]}: {user.IsActive}");

        ICollection<ICorrespondent> sender = new List<ICorrespondent>(1)
            { new MailCorrespondent(smtpSettings.FromName.Value, smtpSettings.From.Value) };
        ICollection<ICorrespondent> to = new List<ICorrespondent>(1)
            { new MailCorrespondent(user.DisplayName ?? user.UserName!, user.Email) };

        IMailMessageRequest<MemoryStream> messageRequest = new MailMessageRequest(
            _localizer["UserInfoWasChanged"],
            message,
            sender,
            to,
            null,
            null,
            false);

        IOperationResult<string> result = await _messageService.SendMailAsync(messageRequest);
        if (result.Status == StatusOperation.Success)
        {
            _logger.LogInformation("The user info mail was sent to the user \"{userName}\".", user.UserName);
        }
        else
        {
            _logger.LogError(result.Exception, "The user info mail to the user \"{userName}\" was not sent. Status: {status}.",
                user.UserName, result.Status);
        }
    }
}
