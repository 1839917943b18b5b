using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Mediators
{
    /// <summary>
    /// Mediator to notify all users groups changes.
    /// </summary>
    public sealed class UserGroupRelationshipMediator : IUserGroupRelationshipMediator
    {
        /// <summary>
        /// Sole dependency; this mediator adds no logic of its own around the license service.
        /// </summary>
        private readonly ILicenseRuleService _licenseRuleService;

        public UserGroupRelationshipMediator(ILicenseRuleService licenseRuleService)
        {
            _licenseRuleService = licenseRuleService;
        }

        /// <summary>
        /// Notify users group changes, managing the licenses.
        /// </summary>
        /// <param name="changeType">Change type.</param>
        public async Task NotifyAsync(IEnumerable<UserGroupRelationship> userGroupRelationships, ChangeType changeType, bool manageAccesses = true, CancellationToken cancellationToken = default)
        {
            // Only licenses are updated here: the relationships, change type and token go straight
            // to the license rule service.
            await _licenseRuleService.ManageLicenseAsync(userGroupRelationships, changeType, cancellationToken);
        }
    }
}
