/*
 * CanHandle reports whether a handler accepts a given SecurityFilter. HandleAsync receives that
 * filter together with an EntityFilterContext for T.
 */
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public interface ISecurityFilterHandler<T>
{
    bool CanHandle(SecurityFilter filter);

    Task HandleAsync(
        EntityFilterContext<T> filterContext,
        SecurityFilter filter);
}
