using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UsersDTOs;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ZaldeTec.Mediators.Interfaces;

/// <summary>
/// Общается с компонентами системы на предмет изменения пользователя.
/// Может, в будущем, будет расширяться.
/// </summary>
public interface IUserMediator
{
    /// <summary>
    /// Only the single-user overload takes isNeedAllRules, and it defaults to false. The batch
    /// overload has no way to request all rules.
    /// </summary>
    Task Notify(ZaldeTecUser zaldeTecUser, ChangeType changeType, bool isNeedAllRules = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch overload: every user in the sequence gets the same change type.
    /// </summary>
    Task Notify(IEnumerable<ZaldeTecUser> zaldeTecUsers, ChangeType changeType,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// Отправка сообщения при обновлении пользователя
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="processType"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task Notify(UserNotifyDto dto, ProcessType processType = ProcessType.Background, CancellationToken cToken = default);
}
