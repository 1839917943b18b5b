/*
 * Turns optional name and description text filters into predicates over UserThemeResponse for
 * querying theme lists.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.ViewModels.Theme;

public sealed record ThemeFilter : IQueryFilter<UserThemeResponse>
{
    public StringFilter Name { get; set; }
    public StringFilter Description { get; set; }

    public IEnumerable<Expression<Func<UserThemeResponse, bool>>> GetFilters()
    {
        // Each Add pairs a filter with the response property it tests, and Bind builds the
        // expression list from those pairs.
        return this.Bind(bindings =>
                                     {
                                         bindings.Add(Name, x => x.Name);
                                         bindings.Add(Description, x => x.Description);
                                     });
    }
}
