/*
 * Declares a cache of security rules and per-user filter nodes. Entries can be cleared by rule
 * type or by a span of user IDs. Enabled custom and default rules can be read with a cancellation
 * token.
 */
using System.Security.Claims;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Interfaces;

public interface ISecurityRuleCacheService
{
	Task ClearCacheByTypeAsync(SecurityRuleType type, CancellationToken cToken = default);

	void ClearCacheByUsersIds(ReadOnlySpan<string> userIds);

	/// <summary>
	/// The func takes the access operation and returns the filter node, so the caller decides how a
	/// node is built.
	/// </summary>
	Task<FilterNode<T>> GetFilterNodeAsync<T>(ICachedCurrentScopeUserInfo currentScopeUserInfo, AllowOperationType accessOperation, Func<AllowOperationType, Task<FilterNode<T>>> func);

	Task<SecurityRule[]> GetEnabledCustomCachedRulesAsync(CancellationToken cToken = default);
	
	Task<SecurityRule[]> GetEnabledDefaultCachedRulesAsync(CancellationToken cToken = default);
	
	/// <summary>
	/// The func supplies this user's enabled custom rules.
	/// </summary>
	Task<SecurityRule[]> GetEnabledCustomCachedRulesByUserAsync(string userId, Func<Task<SecurityRule[]>> func);
}
