using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Users;

/// <inheritdoc cref="IPutParticipantsInGroupsJob"/>
public sealed class PutParticipantsInGroupsJob : IPutParticipantsInGroupsJob
{
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IUserMediator _userMediator;
    private readonly ILogger<PutParticipantsInGroupsJob> _logger;

    public PutParticipantsInGroupsJob(UserManager<ZaldeTecUser> userManager, IUserMediator userMediator,
        ILogger<PutParticipantsInGroupsJob> logger)
    {
        _userManager = userManager;
        _userMediator = userMediator;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task ExecuteAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            _logger.LogWarning("The user \"{userId}\" was not found, the group membership was not applied.", userId);
            return;
        }

        // Group membership decides which rules apply to the user, so all rules are asked for, as
        // after the bulk change of users' groups.
        await _userMediator.Notify(user, ChangeType.Modified, true);
    }
}
