/*
 * Wraps an access checker so that its filter nodes come through the security rule cache service.
 * GetFilterAsync passes the current user info, the requested operation and the entity type to that
 * service. Along with them it passes a delegate that asks the wrapped checker for a fresh filter,
 * ignoring the delegate's argument. The cache service decides whether and when that delegate runs.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    public class CacheAccessCheckerDecorator<T, TId> : IAccessChecker<T, TId>
        where T : IEntity<TId>
    {
        private readonly IAccessChecker<T, TId> _inner;
        private readonly ISecurityRuleCacheService _securityRuleCacheService;
        private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;

        public CacheAccessCheckerDecorator(
            IAccessChecker<T, TId> inner,
            ISecurityRuleCacheService securityRuleCacheService,
            ICachedCurrentScopeUserInfo currentScopeUserInfo)
        {
            _inner = inner;
            _securityRuleCacheService = securityRuleCacheService;
            _currentScopeUserInfo = currentScopeUserInfo;
        }

        public Task<FilterNode<T>?> GetFilterAsync(AllowOperationType accessOperation) =>
            _securityRuleCacheService.GetFilterNodeAsync<T>(_currentScopeUserInfo, accessOperation, x => _inner.GetFilterAsync(accessOperation));
    }
}
