/*
 * Carries a paged license-rule query: optional page number and size, free search text, sort
 * entries and filters, typed through IFullRequest for the LicenseRule entity.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.License
{
    public sealed record LicenseRulePageRequest(
        int? PageNumber,
        int? PageSize,
        string? SearchText,
        LicenseRuleOrdering[] Sort,
        LicenseRuleFilter Filters
        ) : IFullRequest<Database.Entities.LicenseRule, LicenseRuleFilter, LicenseRuleOrdering>
    {
        /// <summary>
        /// Names Name and Description as the rule's string properties that the search text applies
        /// to.
        /// </summary>
        public IEnumerable<Expression<Func<Database.Entities.LicenseRule, string>>> GetSearchProperties()
        {
            return this.Props(x => x.Name, x => x.Description);
        }
    }
}
