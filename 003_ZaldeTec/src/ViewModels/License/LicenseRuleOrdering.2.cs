/*
 * Holds a sort direction for each license rule column and turns them into sort keys through the
 * Bind extension in GetOrdering. Each SortDirection property is paired with a selector over
 * LicenseRule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.License;
public record LicenseRuleOrdering : IQueryOrdering<LicenseRule>
{
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection Enable { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection DateModified { get; set; }
    public SortDirection LicenseType { get; set; }
    public SortDirection ModifiedBy { get; set; }
    public SortDirection ApplyToNewUserOnly { get; set; }

    public IEnumerable<PropertySort<LicenseRule>> GetOrdering()
    {
        return this.Bind(bindings =>
        {
            // Blank or whitespace names map to null, so all of them compare equal. Other names are
            // trimmed but keep their case, unlike Description and ModifiedBy.
            bindings.Add(Name, x => String.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim());
            bindings.Add(Description, x => String.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(Enable, x => x.Enable);
            bindings.Add(LicenseType, x => x.LicenseType);

            bindings.Add(DateCreated, x => x.DateCreated);
            bindings.Add(DateModified, x => x.DateModified);

            // Trimming and lowercasing make " Bob" and "bob" compare equal when ordering.
            bindings.Add(ModifiedBy, x => String.IsNullOrWhiteSpace(x.ModifiedBy) ? null : x.ModifiedBy.Trim().ToLower());
            bindings.Add(ApplyToNewUserOnly, x => x.ApplyToNewUserOnly);
        });
    }
}
