/*
 * Holds optional per-column filters for user group lists and turns them into LINQ predicates over
 * UserGroupDto. GetFilters hands BindFilters to the Bind extension, and each Add call pairs one
 * filter with the DTO value it tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.ViewModels.Audit;

public record UserGroupDtoFilter : IQueryFilter<UserGroupDto>
{
    public StringFilter Name { get; set; }

    public StringFilter Description { get; set; }

    public StringFilter ActiveDirectorySid { get; set; }

    public StringFilter Connectors { get; set; }

    public NullableDateFilter DateCreated { get; init; }

    public PropertyFilter<ConnectorType> ConnectorType { get; set; }

    public IEnumerable<Expression<Func<UserGroupDto, bool>>> GetFilters() => this.Bind(BindFilters);

    private void BindFilters(QueryFilterExtension.EntityFilterContext<UserGroupDto> bindings)
    {
        bindings.Add<string>(Name, user => user.Name);
        bindings.Add<string>(Description, user => user.Description);
        bindings.Add<string>(ActiveDirectorySid, user => user.ActiveDirectorySid);
        // Connectors are matched as one string: names sorted and joined with §, so a group with
        // connectors B and A is tested as A§B, and one with none as an empty string.
        bindings.Add<string>(Connectors, user => string.Join("§", user.Connectors.OrderBy(p => p.Name).Select(p => p.Name)));
        // Each group gets one derived type: Ldap if any connector is Ldap, else OpenId if any is
        // OpenId, else LocalGroup, which also covers groups with no connectors. A group with both
        // an OpenId and an Ldap connector counts as Ldap.
        bindings.Add<ZaldeTec.Models.Enums.ConnectorType>(ConnectorType,
            user => user.Connectors.Any(ct => ct.Type == ZaldeTec.Models.Enums.ConnectorType.Ldap) ? ZaldeTec.Models.Enums.ConnectorType.Ldap :
                    user.Connectors.Any(ct => ct.Type == ZaldeTec.Models.Enums.ConnectorType.OpenId) ? ZaldeTec.Models.Enums.ConnectorType.OpenId :
                    ZaldeTec.Models.Enums.ConnectorType.LocalGroup);
        bindings.Add<DateTime?>(DateCreated, user => user.DateCreated);
    }
}
