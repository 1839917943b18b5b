/*
 * Lets security filters on the "Email" attribute restrict users by their Email property. It uses
 * the shared string operator mapping, so exact, set, substring, prefix, suffix and null checks all
 * apply to the address.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class UserEmailFilterHandler : StringFilterHandlerBase<ZaldeTecUser>, ISecurityFilterHandler<ZaldeTecUser>
{
    public bool CanHandle(SecurityFilter filter)
    {
        return filter.Attribute == "Email";
    }

    protected override void Handle(QueryFilterExtension.EntityFilterContext<ZaldeTecUser> filterContext, SecurityFilter filter)
    {
        filterContext.Add(GetNameFilter(filter), e => e.Email);
    }
}
