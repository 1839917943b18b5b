/*
 * Carries paging, free-text search, sort and filter input for a SecurityRule query. The positional
 * parameters are copied into init-only properties, so instances can also be built or changed with
 * object initialisers and with-expressions.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.License
{
    public sealed record SecurityRulePageRequest(
        int? PageNumber,
        int? PageSize,
        string? SearchText,
        SecurityRuleOrdering[]? Sort,
        SecurityRuleFilter? Filters) : IFullRequest<SecurityRule, SecurityRuleFilter, SecurityRuleOrdering>
    {
        public int? PageNumber { get; init; } = PageNumber;

        public int? PageSize { get; init; } = PageSize;

        public string? SearchText { get; init; } = SearchText;

        public SecurityRuleOrdering[]? Sort { get; init; } = Sort;

        public SecurityRuleFilter? Filters { get; init; } = Filters;

        /// <summary>
        /// Names Name and Description as the string properties this request exposes for free-text
        /// search.
        /// </summary>
        public IEnumerable<Expression<Func<SecurityRule, string>>> GetSearchProperties()
        {
            return this.Props(
                x => x.Name, 
                x => x.Description);
        }
    }
}
