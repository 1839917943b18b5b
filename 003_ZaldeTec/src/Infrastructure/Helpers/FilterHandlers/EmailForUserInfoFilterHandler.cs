/*
 * Lets a security filter on the "Email" attribute restrict UserInfo rows: the string filter built
 * by the base GetNameFilter is applied to the email of the user linked through the User
 * navigation.
 */
using System;
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class EmailForUserInfoFilterHandler : StringFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "Email";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetNameFilter(filter), e => e.User.Email);
    }
}
