/*
 * Holds conditions on a theme's default flag and id. GetFilters binds each PropertyFilter to the
 * Theme property it targets and returns the predicate expressions used for querying.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.Themes;

public sealed record ThemesRepositoryFilter : IQueryFilter<Theme>
{
	public PropertyFilter<bool> IsDefault { get; set; }
	public PropertyFilter<int> ThemeId { get; set; }

	public IEnumerable<Expression<Func<Theme, bool>>> GetFilters() => this.Bind<Theme>(bindings =>
	{
		bindings.Add(IsDefault, x => x.IsDefault);
		bindings.Add(ThemeId, x => x.Id);
	});
}
