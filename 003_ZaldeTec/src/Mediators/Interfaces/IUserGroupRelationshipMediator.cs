using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Mediators.Interfaces
{
    /// <summary>
    /// Общается с компонентами системы на предмет изменения связи пользователя и групп.
    /// Может, в будущем, будет расширяться.
    /// </summary>
    public interface IUserGroupRelationshipMediator
    {
        /// <summary>
        /// Pass false for manageAccesses to notify without managing accesses; the default is true.
        /// </summary>
        Task NotifyAsync(IEnumerable<UserGroupRelationship> userGroupRelationships, ChangeType changeType,
            bool manageAccesses = true, CancellationToken cancellationToken = default);
    }
}
