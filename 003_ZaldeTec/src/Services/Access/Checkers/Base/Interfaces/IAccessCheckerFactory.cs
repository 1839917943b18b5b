/*
 * Creates typed access checkers bound to a cached current-scope user.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

public interface IAccessCheckerFactory
{
    IAccessChecker<T,TId> CreateForUser<T,TId>(ICachedCurrentScopeUserInfo currentScopeUserInfo) 
        where T : IEntity<TId>;
    /// <summary>
    /// This variant takes an explicit rules getter, plus an optional inner rules getter that
    /// defaults to null.
    /// </summary>
    IAccessChecker<T, TId> CreateForUserWithConstRules<T, TId>(ICachedCurrentScopeUserInfo currentScopeUserInfo, 
        IAccessCheckerRulesGetter rulesGetter,
        IAccessCheckerRulesGetter? innerRuleGetter = null) 
        where T : IEntity<TId>;
}
