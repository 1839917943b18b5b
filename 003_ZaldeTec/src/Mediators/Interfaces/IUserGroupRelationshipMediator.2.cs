using System.Collections.Generic;
using ZaldeTec.Models;
using ZaldeTec.Core.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Mediators.Interfaces;

/// <summary>
/// Notifies subscribers when users join or leave groups. Pass manageAccesses as false to change
/// membership without granting or revoking access rights on the group owner's objects.
/// </summary>
public interface IUserGroupRelationshipMediator
{
    /// <summary>
    /// Метод для обработки добавления или удаления элементов в UserGroupRelationship
    /// </summary>
    /// <param name="userGroupRelationships">Список элементов на добавление</param>
    /// <param name="changeType">Тип события на который подписаны получатели сообщения</param>
    /// <param name="manageAccesses">Нужно ли назначать или забирать права на объекты владельца группы</param>
    Task NotifyAsync(IEnumerable<UserGroupRelationship> userGroupRelationships, ChangeType changeType, bool manageAccesses = true, CancellationToken cancellationToken = default);
}
