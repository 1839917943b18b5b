/*
 * Handles security filters on "UserGroup.Id" for UserInfo by pairing the collection filter that
 * the base GetIdsCollectionFilter builds from the filter's values with the group ids of the linked
 * user.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public sealed class GroupIdForUserInfoFilterHandler : CollectionFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UserGroup.Id";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        // The selector gives the filter the ids of all groups of the user as one sequence, not a
        // single value.
        filterContext.Add(GetIdsCollectionFilter(filter), e => e.User.UserGroups.Select(ugr => ugr.Id));
    }
}
