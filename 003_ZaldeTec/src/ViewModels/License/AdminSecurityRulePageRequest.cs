using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.Admin;
using ZaldeTec.Models.LicenseModels;
using ZaldeTec.Database.Entities.Admin;
namespace ZaldeTec.ViewModels.License;

/// <summary>
/// Page request for Admin Security Rule
/// </summary>
public sealed record AdminSecurityRulePageRequest(int? PageNumber, int? PageSize, string? SearchText,
    AdminSecurityRuleOrdering[]? Sort,
    AdminSecurityRuleFilter? Filters) : IFullRequest<AdminSecurityRule, AdminSecurityRuleFilter,
    AdminSecurityRuleOrdering>
{
    /// <inheritdoc />
    public IEnumerable<Expression<Func<AdminSecurityRule, string?>>> GetSearchProperties()
        => this.Props(x => x.Name);
}
