/*
 * Describes a paged, sortable, filterable theme listing request over user theme responses; only
 * the theme Name is returned as a property for free-text search.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.ViewModels.Theme;

public sealed record ThemePageRequest(
	int? PageNumber,
	int? PageSize,
	string? SearchText,
	ThemeOrdering[] Sort,
	ThemeFilter? Filters) : IFullRequest<UserThemeResponse, ThemeFilter, ThemeOrdering>
{
	/// <inheritdoc/>
	public IEnumerable<System.Linq.Expressions.Expression<Func<UserThemeResponse, string?>>> GetSearchProperties()
	{
		var props = this.Props(x => x.Name);
		return props;
	}
}
