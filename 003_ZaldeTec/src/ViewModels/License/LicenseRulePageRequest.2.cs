/*
 * Carries paging, free-text search, sort and filter input for a license rule list.
 * GetSearchProperties names Name and Description as the columns used for the text search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.License;
public sealed record LicenseRulePageRequest(int? PageNumber, int? PageSize, string? SearchText, LicenseRuleOrdering[]? Sort, LicenseRuleFilter? Filters) : IFullRequest<LicenseRule, LicenseRuleFilter, LicenseRuleOrdering>
{
    public IEnumerable<System.Linq.Expressions.Expression<Func<LicenseRule, string?>>> GetSearchProperties()
    {
        return this.Props(
            x => x.Name,
            x => x.Description);
    }
}
