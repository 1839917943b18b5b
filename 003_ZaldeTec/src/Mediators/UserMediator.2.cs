/*
 * Fans a user change out to the security-rule, license and admin-access services, either inline or
 * through a Hangfire background job. Both direct Notify overloads call the services in a fixed
 * order, awaiting each one before starting the next; the batch form also writes an audit log for
 * each user. The DTO overload picks the route. Parallel awaits the single-user path in place,
 * while InIllegalBackground enqueues NotifyInIllegalBackground, which a Hangfire worker runs later
 * through the same single-user path.
 */
using Hangfire;
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Mediators;

public sealed class UserMediator : IUserMediator
{
    private readonly ISecurityRuleService _securityRuleService;
    private readonly ILicenseRuleService _licensesService;
    private readonly IAuditService _auditService;
    private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
    private readonly IBackgroundJobClient _backgroundJobClient;

    public UserMediator(
        ISecurityRuleService securityRuleService,
        ILicenseRuleService licensesService,
        IAuditService auditService,
        IAdminAccessRelationshipsService adminAccessRelationshipsService,
        IBackgroundJobClient backgroundJobClient)
    {
        _securityRuleService = securityRuleService;
        _licensesService = licensesService;
        _auditService = auditService;
        _adminAccessRelationshipsService = adminAccessRelationshipsService;
        _backgroundJobClient = backgroundJobClient;
    }

    /// <summary>
    /// isNeedAllRules reaches only the license service, and cancellationToken reaches only the
    /// admin-access service.
    /// </summary>
    public async Task Notify(ZaldeTecUser zaldeTecUser, ChangeType changeType, bool isNeedAllRules = false, CancellationToken cancellationToken = default)
    {
        await _securityRuleService.ManageAccessesAsync(zaldeTecUser, changeType);
        await _licensesService.ManageLicenseAsync(zaldeTecUser, changeType, isNeedAllRules);
        await _adminAccessRelationshipsService.ManageAccessesAsync(zaldeTecUser.Id, changeType, cancellationToken);
    }

    public async Task Notify(IEnumerable<ZaldeTecUser> zaldeTecUsers, ChangeType changeType, CancellationToken cancellationToken = default)
    {
        // The sequence is walked by each service call, by the audit loop and by the id projection,
        // so a lazy sequence is evaluated again each time.
        await _securityRuleService.ManageAccessesAsync(zaldeTecUsers, changeType);
        await _licensesService.ManageLicenseAsync(zaldeTecUsers, changeType);
        foreach (var zaldeTecUser in zaldeTecUsers)
            _auditService.AddUserAuditLogs(zaldeTecUser, changeType);
        // Select is deferred, so the ids are produced only when the admin-access service
        // enumerates them.
        var userIds = zaldeTecUsers.Select(u => u.Id);
        await _adminAccessRelationshipsService.ManageAccessesAsync(userIds, changeType, cancellationToken);
    }

    public async Task Notify(UserNotifyDto dto, ProcessType processType = ProcessType.Parallel, CancellationToken cToken = default)
    {
        switch (processType)
        {
            case ProcessType.InIllegalBackground:
                // Enqueue returns immediately; Hangfire serializes the call and its arguments into
                // the job, so later changes to dto do not reach the job.
                _backgroundJobClient.Enqueue(() => NotifyInIllegalBackground(dto, cToken));
                break;
            case ProcessType.Parallel:
                await Notify(dto.ZaldeTecUser, dto.ChangeType, cancellationToken: cToken);
                break;
            default:
                // Any ProcessType other than these two throws instead of being silently ignored.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Hangfire retries a failed run up to 5 times, waiting 0, 5, 10, 15 and then 20 seconds.
    /// DisableConcurrentExecution(86400) takes a lock with a 24-hour timeout, so a second run of
    /// this method waits up to a day for the first to finish.
    /// </summary>
    [AutomaticRetry(Attempts = 5, DelaysInSeconds = [0, 5, 10, 15, 20])]
    [DisableConcurrentExecution(86400)]
    public void NotifyInIllegalBackground(UserNotifyDto dto, CancellationToken cToken = default) 
        => Notify(dto.ZaldeTecUser, dto.ChangeType, cancellationToken: cToken).GetSynchronousResult();
}
