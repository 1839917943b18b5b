/*
 * Clears stored sessions for users once their removal has completed, whether one user or many were
 * removed in a single message.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Mediators.Subscribers.UserSessions
{
    public sealed class ApplicationUserSessionCleanupSubscriber : ISubscriber
    {
        private IUserSessionManager _userSessionManager;

        public ApplicationUserSessionCleanupSubscriber(IUserSessionManager userSessionManager)
        {
            this._userSessionManager = userSessionManager;
        }

        public async Task HandleAsync(IMessage message, CancellationToken cToken = default)
        {
            // Only user removals at the Completed stage produce ids: a single removal becomes a
            // one-element array, and a bulk removal passes its id list through. Any other message
            // gives an empty sequence, so the loop does nothing.
            IEnumerable<int> userIds = message switch
            {
                ResourceRemovingMessage { ResourceType: ResourceType.User, DeletingStage: EventStage.Completed } msgResRem => new[] { msgResRem.ResourceId },
                BulkResourcesRemovingMessage { ResourceType: ResourceType.User, DeletingStage: EventStage.Completed } msgResRem => msgResRem.ResourceIds,
                _ => Array.Empty<int>()
            };

            foreach (int userId in userIds)
            {
                // Sessions are cleared sequentially, each awaited before the next.
                await _userSessionManager.ClearSessionAsync(userId, cToken);
            }
        }
    }
}
