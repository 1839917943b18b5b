/*
 * Applies name filters to IResource<int> entities. CanHandle matches the "Name" attribute, and
 * Handle adds the string filter built by the inherited GetNameFilter against the resource's Name,
 * which the selector reads through a cast to IResource<int>.
 */
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class NameResourceFilterHandler<T> : StringFilterHandlerBase<T>, ISecurityFilterHandler<T>
    where T : IResource<int>
{
    public virtual bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == nameof(IResource<int>.Name);
    }

    protected override void Handle(EntityFilterContext<T> filterContext, SecurityFilter filter)
    {
        filterContext.Add(
            GetNameFilter(filter),
            e => ((IResource<int>)e).Name
        );
    }
}
