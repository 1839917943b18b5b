/*
 * Lets a client choose a sort direction for each application column and turns those choices into
 * sort expressions over ApplicationDto. GetOrdering pairs each of the four direction properties
 * with a key selector through the Bind helper. How directions that are left unset are handled is
 * up to that helper.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Application;

public sealed record ApplicationOrdering : IQueryOrdering<ApplicationDto> {
    /// <inheritdoc/>
    public SortDirection Name { get; set; }

    /// <inheritdoc/>
    public SortDirection OwnerName { get; set; }

    /// <inheritdoc/>
    public SortDirection DateCreated { get; set; }

    /// <inheritdoc/>
    public SortDirection DateModified { get; set; }

    /// <inheritdoc/>
    public IEnumerable<PropertySort<ApplicationDto>> GetOrdering()
        => this.Bind(bindings => {
            // Blank or whitespace-only names become null, so they sort together with missing names
            // instead of as separate strings.
            bindings.Add(Name,
                (Expression<Func<ApplicationDto, object?>>)(app =>
                    string.IsNullOrWhiteSpace(app.Name) ? null : app.Name));

            bindings.Add(OwnerName,
                (Expression<Func<ApplicationDto, object?>>)(app =>
                    string.IsNullOrWhiteSpace(app.OwnerName) ? null : app.OwnerName));

            bindings.Add(DateCreated, (Expression<Func<ApplicationDto, object?>>)(app => app.DateCreated));
            bindings.Add(DateModified, (Expression<Func<ApplicationDto, object?>>)(app => app.DateModified));
        });
}
