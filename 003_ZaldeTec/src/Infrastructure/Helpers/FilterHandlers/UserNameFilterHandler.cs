using System;
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

internal class UserNameFilterHandler : StringFilterHandlerBase<ZaldeTecUser>, ISecurityFilterHandler<ZaldeTecUser>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UserName";

    protected override void Handle(EntityFilterContext<ZaldeTecUser> filterContext,
        SecurityFilter filter)
    {
        // Matches "UserName" on ZaldeTecUser directly. On UserInfo, the same attribute goes
        // through the User navigation.
        filterContext.Add(GetNameFilter(filter), e => e.UserName);
    }
}
