/*
 * Mediator for user change notifications about a single user, a batch of users, or a notify DTO
 * paired with a process type.
 */
using ZaldeTec.Models.IdentityModel;
using System.Collections.Generic;
using ZaldeTec.Core.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Mediators.Interfaces;

public interface IUserMediator
{
    /// <param name="isNeedAllRules">Оставить True для рассылки не только по локальным группам.</param>
    Task Notify(ZaldeTecUser zaldeTecUser, ChangeType changeType, bool isNeedAllRules = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch overload; unlike the single-user form, it has no isNeedAllRules flag.
    /// </summary>
    Task Notify(IEnumerable<ZaldeTecUser> zaldeTecUsers, ChangeType changeType, CancellationToken cancellationToken = default);

    /// <summary>
    /// The process type defaults to UpdatingPermissionsForCurrentUsers when it is not given.
    /// </summary>
    Task Notify(
        DTOs.UsersDTOs.UserNotifyDto dto,
        ProcessType processType = ProcessType.UpdatingPermissionsForCurrentUsers,
        CancellationToken cToken = default);
}
