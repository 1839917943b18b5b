/*
 * Filters UserInfo rows by the ModifiedBy value of their last audit log entry, using the string
 * filter from the base GetNameFilter.
 */
using System;
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class ModifiedByForUserInfoFilterHandler : StringFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UsersAuditLog.ModifiedBy";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        // A user with no LastModifiedUserLog yields null here, so that user is compared as having
        // a null ModifiedBy instead of the selector reaching into a missing log.
        filterContext.Add(GetNameFilter(filter),
            e => e.LastModifiedUserLog != null ? e.LastModifiedUserLog.ModifiedBy : null);
    }
}
