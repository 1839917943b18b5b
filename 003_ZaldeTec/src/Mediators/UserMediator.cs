/*
 * Passes a user change on to the services that depend on it, in a fixed order: license rules,
 * admin access relationships, the security rule cache, and the cached per-scope user info. The
 * single-user path runs these steps directly. The batch path also writes one audit log entry per
 * user. The DTO entry point either runs the single-user path inline or queues it as a Hangfire
 * job, and that job calls the same path synchronously under retry and concurrency limits.
 */
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Mediators;

public sealed class UserMediator : IUserMediator
{
    private readonly ILicenseRuleService _licensesService;
    private readonly IAuditService _auditService;
    private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ISecurityRuleCacheService _securityRuleCacheService;
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    private readonly ILogger<UserMediator> _logger;

    public UserMediator(
        ILicenseRuleService licensesService,
        IAuditService auditService,
        IAdminAccessRelationshipsService adminAccessRelationshipsService,
        IBackgroundJobClient backgroundJobClient,
        ISecurityRuleCacheService securityRuleCacheService,
        ILogger<UserMediator> logger,
        ICachedCurrentScopeUserInfo currentScopeUserInfo)
    {
        _licensesService = licensesService;
        _auditService = auditService;
        _adminAccessRelationshipsService = adminAccessRelationshipsService;
        _backgroundJobClient = backgroundJobClient;
        _securityRuleCacheService = securityRuleCacheService;
        _logger = logger;
        _currentScopeUserInfo = currentScopeUserInfo;
    }

    /// <summary>
    /// License and access changes are applied first, and only then are this user's cached security
    /// rules and scope user info cleared. isNeedAllRules is passed only to the license service.
    /// </summary>
    public async Task Notify(ZaldeTecUser zaldeTecUser, ChangeType changeType, bool isNeedAllRules = false, CancellationToken cancellationToken = default)
    {
        await _licensesService.ManageLicenseAsync(zaldeTecUser, changeType, isNeedAllRules, cancellationToken);

        await _adminAccessRelationshipsService.ManageAccessesAsync(zaldeTecUser.Id, changeType, cancellationToken); //access

        _securityRuleCacheService.ClearCacheByUsersIds([zaldeTecUser.Id]);

        await _currentScopeUserInfo.InvalidateUserInfoByUserIdAsync(zaldeTecUser.Id);
    }

    /// <summary>
    /// zaldeTecUsers is enumerated afresh for the license call, the audit loop, both id projections
    /// and the invalidation loop, so the sequence must yield the same users on every pass.
    /// </summary>
    public async Task Notify(IEnumerable<ZaldeTecUser> zaldeTecUsers, ChangeType changeType, CancellationToken cancellationToken = default)
    {
        await _licensesService.ManageLicenseAsync(zaldeTecUsers, changeType);
        
        foreach (var user in zaldeTecUsers)
        {
            _auditService.AddUserAuditLogs(user, changeType);
        }

        var ids = zaldeTecUsers.Select(u => u.Id);
        await _adminAccessRelationshipsService.ManageAccessesAsync(ids, changeType, cancellationToken);
        
        // Security rule caches are cleared for all user ids in one call. User info is invalidated
        // one user at a time in the loop below.
        _securityRuleCacheService.ClearCacheByUsersIds(zaldeTecUsers.Select(user => user.Id).ToArray().AsSpan());
        
        foreach (var zaldeTecUser in zaldeTecUsers)
        {
            await _currentScopeUserInfo.InvalidateUserInfoByUserIdAsync(zaldeTecUser.Id);
        }
    }

    public async Task Notify(UserNotifyDto dto, ProcessType processType = ProcessType.Background, CancellationToken cToken = default)
    {
        // Background queues a Hangfire job and returns at once. Ordinary awaits the work
        // inline. Any other value throws.
        switch (processType)
        {
            case ProcessType.Background:
                // Hangfire stores dto with the job and, when the job runs, supplies its own
                // cancellation token in place of CancellationToken.None.
                _backgroundJobClient.Enqueue(() => NotifyInIllegalBackground(dto, CancellationToken.None));
                break;
            case ProcessType.Ordinary:
                await Notify(dto.ZaldeTecUser, dto.ChangeType, cancellationToken: cToken);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// A failed run is retried up to five times, after waits of 0, 5, 10, 15 and 20 seconds.
    /// DisableConcurrentExecution allows only one run of this method at a time and waits up to 24 *
    /// 60 * 60 = 86400 seconds for the lock.
    /// </summary>
    [AutomaticRetry(Attempts = 5, DelaysInSeconds = new []{0, 5, 10, 15, 20})]
    [DisableConcurrentExecution(timeoutInSeconds: 24 * 60 * 60)]
    public void NotifyInIllegalBackground(UserNotifyDto dto, CancellationToken cToken = default)
    {
        try
        {
            // The job method is void, so the Hangfire worker thread blocks until the single-user
            // notification finishes.
            Notify(dto.ZaldeTecUser, dto.ChangeType, cancellationToken: cToken).GetSynchronousResult();
        }
        catch (OperationCanceledException ex)
        {
            // The cancellation is logged and then rethrown, so Hangfire records this run as failed
            // rather than succeeded.
            _logger.LogInformation("The background processing server sent a cancel signal. Information about the background work: {0}", ex);
            throw;
        }
    }
}
