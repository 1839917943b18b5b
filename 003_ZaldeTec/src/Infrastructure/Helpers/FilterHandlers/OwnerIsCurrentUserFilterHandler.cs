/*
 * Limits IResource<int> entities to those whose OwnerId equals the requesting user's Id. That Id
 * comes from the FilterContext passed to the constructor, and HandleAsync adds an equality string
 * filter on OwnerId. The incoming security filter's values and filter type are not read.
 */
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class OwnerIsCurrentUserFilterHandler<T> : ISecurityFilterHandler<T> where T : IResource<int>
{
    private readonly FilterContext _filterContext;

    public OwnerIsCurrentUserFilterHandler(FilterContext filterContext)
    {
        _filterContext = filterContext;
    }

    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "OwnerIsCurrentUser ";
    }

    public async Task HandleAsync(EntityFilterContext<T> filterContext, SecurityFilter filter)
    {
        filterContext.Add(
            GetOwnerIsCurrentUserFilter(filter),
            e => ((IResource<int>)e).OwnerId
        );
    }

    private StringFilter GetOwnerIsCurrentUserFilter(SecurityFilter securityFilter)
    {
        // The comparison value comes only from the injected context and never from securityFilter.
        var filter = new StringFilter { Equal = _filterContext.RequestingUserId };
        return filter;
    }
}
