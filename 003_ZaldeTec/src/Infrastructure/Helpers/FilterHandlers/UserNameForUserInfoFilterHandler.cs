/*
 * Handles security filters on the "UserName" attribute for UserInfo by applying the result of the
 * base GetNameFilter to the user name of the linked User, reached through the User navigation.
 */
using System;
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

internal class UserNameForUserInfoFilterHandler : StringFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UserName";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetNameFilter(filter), e => e.User.UserName);
    }
}
