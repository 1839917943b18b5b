/*
 * Builds a ThemeAccessChecker for user "u1" with a chosen licence. Its rules source has no custom
 * rules and a single default rule named "Owner". The checker's filter for one operation is
 * compiled into a predicate over Theme and tried on in-memory themes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using QLicenseCore;
using Xunit;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// Theme access: under the default Owner rule a Pro user may change the themes he owns, never a
/// system theme; reading needs any licence.
/// </summary>
public sealed class ThemeAccessCheckerTests
{
    /// <summary>
    /// Always returns the given UserInfo; warming up and invalidating user information do nothing.
    /// </summary>
    private sealed class CurrentUser(UserInfo info) : ICachedCurrentScopeUserInfo
    {
        public string? UserIdOrNull => info.UserId;
        public bool IsSharedLinkUser => false;
        public Task<UserInfo> GetInfoAsync() => Task.FromResult(info);
        public Task WarmUpUserInfosAsync(IEnumerable<string> userIds) => Task.CompletedTask;
        public Task InvalidateUserInfoByUserIdAsync(string userId) => Task.CompletedTask;
        public Task InvalidateUserInfoByTicketAsync(string ticket) => Task.CompletedTask;
    }

    /// <summary>
    /// Both custom-rule overloads return no rules, so only the default rules given to the
    /// constructor reach the checker.
    /// </summary>
    private sealed class Rules(params SecurityRule[] defaultRules) : IAccessCheckerRulesGetter
    {
        public Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation, ResourceType resourceType) =>
            Task.FromResult(Enumerable.Empty<SecurityRule>());
        public Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation, IEnumerable<ResourceType> resourceTypes) =>
            Task.FromResult(Enumerable.Empty<SecurityRule>());
        public Task<IEnumerable<SecurityRule>> GetEnabledDefaultRulesAsync() => Task.FromResult<IEnumerable<SecurityRule>>(defaultRules);
    }

    private static async Task<Func<Theme, bool>> FilterAsync(BILicenseTypes licence, AllowOperationType operation)
    {
        var checker = new ThemeAccessChecker(
            new CurrentUser(new UserInfo { UserId = "u1", LicenseType = licence }),
            new Rules(new SecurityRule { SecurityRuleType = SecurityRuleType.Default, Name = "Owner" }),
            new ResourceQueryFilterFactory(NullLogger<ResourceQueryFilterFactory>.Instance),
            new TraceEventsLogger(NullLogger<TraceEventsLogger>.Instance, new TraceEventsLogger.TraceEventsLoggerOptions { RequestId = "test" }));
        // The filter's expression is compiled into a delegate so it can be called on themes that
        // do not come from a database.
        return (await checker.GetFilterAsync(operation)).GetExpression().Compile();
    }

    [Fact]
    public async Task OwnerRule_ProUserUpdatesOwnNonSystemThemesOnly()
    {
        var canUpdate = await FilterAsync(BILicenseTypes.BIPro, AllowOperationType.Update);

        Assert.True(canUpdate(new Theme { OwnerId = "u1" }));
        // A system theme is refused even when its OwnerId is the user's own.
        Assert.False(canUpdate(new Theme { OwnerId = "u1", IsSystem = true }));
        // A theme owned by another user is refused.
        Assert.False(canUpdate(new Theme { OwnerId = "u2" }));
    }

    [Fact]
    public async Task WithoutProLicence_OwnThemeCannotBeUpdated()
    {
        // With the Viewer licence the same theme that passes for BIPro is refused, so the Update
        // filter depends on the licence as well as on the owner.
        var canUpdate = await FilterAsync(BILicenseTypes.Viewer, AllowOperationType.Update);

        Assert.False(canUpdate(new Theme { OwnerId = "u1" }));
    }
}
