/*
 * Holds a sort direction for each user group column and turns them into property sorts over
 * UserGroupDto through the Bind extension. Text keys are normalized so that case and surrounding
 * spaces do not affect order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.UserGroupDTOs;

namespace ZaldeTec.ViewModels.Audit;

public record UserGroupDtoOrdering : IQueryOrdering<UserGroupDto>
{
    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection ActiveDirectorySid { get; set; }

    public SortDirection ConnectorType { get; set; }

    public SortDirection Connectors { get; set; }

    public SortDirection DateCreated { get; set; }

    public IEnumerable<PropertySort<UserGroupDto>> GetOrdering() => this.Bind(BindOrdering);

    private void BindOrdering(QueryOrderingExtension.EntitySortContext<UserGroupDto> bindings)
    {
        // Blank or whitespace-only text becomes null so it sorts with missing values; other text
        // is trimmed and lowercased, so " Admins" and "admins" compare equal. Description and
        // ActiveDirectorySid follow the same rule.
        bindings.Add(Name, user => string.IsNullOrWhiteSpace(user.Name) ? null : user.Name.Trim().ToLower());
        bindings.Add(Description, user => string.IsNullOrWhiteSpace(user.Description) ? null : user.Description.Trim().ToLower());
        bindings.Add(ActiveDirectorySid, user => string.IsNullOrWhiteSpace(user.ActiveDirectorySid) ? null : user.ActiveDirectorySid.Trim().ToLower());
        // Groups with no connectors get null rather than an empty string; the others sort by their
        // connector names, sorted and joined with §, as in UserGroupDtoFilter.
        bindings.Add(Connectors, user => user.Connectors.Any() ? string.Join("§", user.Connectors.OrderBy(p => p.Name).Select(p => p.Name)) : null);
        // Sorts by the same derived type as the filter: Ldap wins over OpenId, and LocalGroup
        // covers everything else, including groups with no connectors.
        bindings.Add(ConnectorType,
            user => user.Connectors.Any(ct => ct.Type == ZaldeTec.Models.Enums.ConnectorType.Ldap) ? ZaldeTec.Models.Enums.ConnectorType.Ldap :
                    user.Connectors.Any(ct => ct.Type == ZaldeTec.Models.Enums.ConnectorType.OpenId) ? ZaldeTec.Models.Enums.ConnectorType.OpenId :
                    ZaldeTec.Models.Enums.ConnectorType.LocalGroup);
        bindings.Add(DateCreated, user => user.DateCreated);
    }
}
