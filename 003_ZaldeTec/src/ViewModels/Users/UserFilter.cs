/*
 * Turns the optional column filters of the user list into predicate expressions on UserQueryModel.
 * GetFilters passes a callback to the Bind extension, and that callback pairs every filter
 * property with the UserQueryModel member of the same name through bindings.Add. Each filter kind
 * (text, boolean, nullable date) goes through the Add overload for its type. The result is a
 * sequence of expression trees rather than compiled delegates, so callers can apply them to a
 * query.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Users;

/// <summary>
/// Filters of the user list.
/// </summary>
public sealed record UserFilter : IQueryFilter<UserQueryModel>
{
    public StringFilter? UserName { get; set; }

    public StringFilter? Email { get; set; }

    public StringFilter? DisplayName { get; set; }

    public PropertyFilter<bool>? IsActive { get; set; }

    public NullableDateFilter? DateCreated { get; set; }

    public NullableDateFilter? DateModified { get; set; }

    public StringFilter? ModifiedBy { get; set; }

    public PropertyFilter<bool>? IsAd { get; set; }

    /// <summary>
    /// Active Directory groups, joined with ", ".
    /// </summary>
    public StringFilter? AdDirectory { get; set; }

    public StringFilter? LicenseType { get; set; }

    /// <summary>
    /// Group names, joined with ", ".
    /// </summary>
    public StringFilter? UserGroups { get; set; }

    /// <summary>
    /// Connector names, joined with ", ".
    /// </summary>
    public StringFilter? UserConnectors { get; set; }

    public NullableDateFilter? LastLoginDate { get; set; }

    /// <summary>
    /// GetFilters does not use a filter property that has no Add line here, so a new column needs
    /// both the property and its binding.
    /// </summary>
    public IEnumerable<Expression<Func<UserQueryModel, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            bindings.Add(this.UserName, x => x.UserName);
            bindings.Add(this.Email, x => x.Email);
            bindings.Add(this.DisplayName, x => x.DisplayName);
            bindings.Add(this.IsActive, x => x.IsActive);
            bindings.Add(this.DateCreated, x => x.DateCreated);
            bindings.Add(this.DateModified, x => x.DateModified);
            bindings.Add(this.ModifiedBy, x => x.ModifiedBy);
            bindings.Add(this.IsAd, x => x.IsAd);
            bindings.Add(this.AdDirectory, x => x.AdDirectory);
            bindings.Add(this.LicenseType, x => x.LicenseType);
            bindings.Add(this.UserGroups, x => x.UserGroups);
            bindings.Add(this.UserConnectors, x => x.UserConnectors);
            bindings.Add(this.LastLoginDate, x => x.LastLoginDate);
        });
}
