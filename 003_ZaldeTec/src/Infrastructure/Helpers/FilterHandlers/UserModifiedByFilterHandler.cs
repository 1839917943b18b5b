/*
 * Lets security filters on "UsersAuditLog.ModifiedBy" restrict UsersAuditLog entries directly,
 * applying the string filter from the base GetNameFilter to each entry's ModifiedBy value.
 */
using System;
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class UserModifiedByFilterHandler : StringFilterHandlerBase<UsersAuditLog>, ISecurityFilterHandler<UsersAuditLog>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UsersAuditLog.ModifiedBy";

    protected override void Handle(EntityFilterContext<UsersAuditLog> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetNameFilter(filter), e => e.ModifiedBy);
    }
}
