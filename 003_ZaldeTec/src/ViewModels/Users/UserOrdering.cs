/*
 * Holds a requested sort direction for each user column and turns them into key selectors over
 * UserQueryModel. GetOrdering pairs each direction with the expression that produces that column's
 * sort key, through the Bind extension.
 */
using System.Collections.Generic;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Users;

public sealed record UserOrdering : IQueryOrdering<UserQueryModel>
{
    /// <summary>
    /// Each property holds the SortDirection for the UserQueryModel member of the same name.
    /// </summary>
    public SortDirection UserName { get; set; }
    public SortDirection Email { get; set; }
    public SortDirection DisplayName { get; set; }
    public SortDirection IsActive { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection DateModified { get; set; }
    public SortDirection ModifiedBy { get; set; }
    public SortDirection IsAd { get; set; }
    public SortDirection AdDirectory { get; set; }
    public SortDirection LicenseType { get; set; }
    public SortDirection UserGroups { get; set; }
    public SortDirection UserConnectors { get; set; }
    public SortDirection LastLoginDate { get; set; }

    /// <summary>
    /// The cast makes the call resolve against IQueryOrdering&lt;UserQueryModel&gt;, the type the
    /// Bind extension is called on.
    /// </summary>
    public IEnumerable<PropertySort<UserQueryModel>> GetOrdering() =>
        ((IQueryOrdering<UserQueryModel>)this).Bind(bindings =>
        {
            // Text keys are normalised: "  Alice " and "alice" both give "alice", and null or
            // blank names give null, so all blank values share one key.
            bindings.Add(UserName, static x => string.IsNullOrWhiteSpace(x.UserName) ? null : x.UserName.Trim().ToLower());
            bindings.Add(Email, static x => string.IsNullOrWhiteSpace(x.Email) ? null : x.Email.Trim().ToLower());
            bindings.Add(DisplayName, static x => string.IsNullOrWhiteSpace(x.DisplayName) ? null : x.DisplayName.Trim().ToLower());
            // Flags and dates are used as keys unchanged, with no normalisation.
            bindings.Add(IsActive, static x => x.IsActive);
            bindings.Add(DateCreated, static x => x.DateCreated);
            bindings.Add(DateModified, static x => x.DateModified);
            bindings.Add(ModifiedBy, static x => string.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
            bindings.Add(IsAd, static x => x.IsAd);
            bindings.Add(AdDirectory, static x => string.IsNullOrWhiteSpace(x.AdDirectory) ? null : x.AdDirectory.Trim().ToLower());
            bindings.Add(LicenseType, static x => string.IsNullOrWhiteSpace(x.LicenseType) ? null : x.LicenseType.Trim().ToLower());
            bindings.Add(UserGroups, static x => string.IsNullOrWhiteSpace(x.UserGroups) ? null : x.UserGroups.Trim().ToLower());
            bindings.Add(UserConnectors, static x => string.IsNullOrWhiteSpace(x.UserConnectors) ? null : x.UserConnectors.Trim().ToLower());
            bindings.Add(LastLoginDate, static x => x.LastLoginDate);
        });
}
