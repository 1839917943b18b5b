/*
 * Handles the "UserGroup.Id" attribute for two entity types. On user-group relationship rows it
 * filters the row's own Id. On users it filters the collection of Id values taken from each entry
 * in the user's UserGroups. The two handlers share the attribute name and differ in the entity
 * type they are declared for.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public sealed class UserGroupIdFilterHandler : IdFilterHandlerBase<UserGroupRelationship>, ISecurityFilterHandler<UserGroupRelationship>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "UserGroup.Id";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<UserGroupRelationship> filterContext, SecurityFilter filter)
    {
        filterContext.Add(GetIdFilter(filter), e => e.Id);
    }
}

public sealed class UserGroupIdForZaldeTecUserFilterHandler : CollectionFilterHandlerBase<ZaldeTecUser>, ISecurityFilterHandler<ZaldeTecUser>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "UserGroup.Id";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<ZaldeTecUser> filterContext, SecurityFilter filter)
    {
        // The selector yields one Id per relationship in the user's UserGroups, so the condition
        // is tested against a collection rather than a single value.
        filterContext.Add(GetIdsCollectionFilter(filter), e => e.UserGroups.Select(ugr => ugr.Id));
    }
}
