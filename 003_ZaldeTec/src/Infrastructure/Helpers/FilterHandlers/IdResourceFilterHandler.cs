/*
 * Applies Id filters to any IResource<int> entity. CanHandle accepts either "Resource.Id" or "Id",
 * and Handle adds the integer filter from GetIdFilter against the entity's Id, which the selector
 * expression reaches through an IEntity<int> cast.
 */
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class IdResourceFilterHandler<T> : IdFilterHandlerBase<T>, ISecurityFilterHandler<T> where T : IResource<int>
{
    public virtual bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "Resource.Id" || filter.Attribute == "Id";
    }

    protected override void Handle(EntityFilterContext<T> filterContext, SecurityFilter filter)
    {
        filterContext.Add(
            GetIdFilter(filter),
            e => ((IEntity<int>)e).Id
        );
    }
}
