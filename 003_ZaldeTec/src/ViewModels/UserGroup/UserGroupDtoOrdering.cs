/*
 * Holds one sort direction per sortable user group column and pairs each with a key selector over
 * UserGroupDto, handing the pairs to the Bind extension to build the PropertySort sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.UserGroupDTOs;

namespace ZaldeTec.ViewModels.UserGroup;

public record UserGroupDtoOrdering : IQueryOrdering<UserGroupDto>
{
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection ActiveDirectorySid { get; set; }
    public SortDirection ConnectorType { get; set; }
    public SortDirection Connectors { get; set; }
    public SortDirection DateCreated { get; set; }

    public IEnumerable<PropertySort<UserGroupDto>> GetOrdering() =>
        this.Bind(bindings =>
        {
            // Blank names get a null key; others are trimmed and lowercased, so " Admins" and
            // "admins" share a key. Description and ActiveDirectorySid follow the same rule.
            bindings.Add(this.Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            bindings.Add(this.Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(this.ActiveDirectorySid, x => string.IsNullOrWhiteSpace(x.ActiveDirectorySid) ? null : x.ActiveDirectorySid.Trim().ToLower());
            // A group's key is its first connector's name in list order, or null when it has no
            // connectors.
            bindings.Add(this.Connectors, x => !x.Connectors.Any() ? null : x.Connectors.Select(p => p.Name).FirstOrDefault());
            // Any Ldap connector ranks the group as Ldap even if OpenId connectors exist. OpenId
            // comes next, and a group with neither, including one with no connectors, ranks as
            // LocalGroup.
            bindings.Add(this.ConnectorType, x => x.Connectors.Any(ct => ct.Type == Database.Models.Enums.UserConnectorType.Ldap) ? SerializationTypes.Enums.ConnectorType.Ldap : x.Connectors.Any(ct => ct.Type == Database.Models.Enums.UserConnectorType.OpenId) ? SerializationTypes.Enums.ConnectorType.OpenId : SerializationTypes.Enums.ConnectorType.LocalGroup);
            bindings.Add(this.DateCreated, x => x.DateCreated);
        });
}
