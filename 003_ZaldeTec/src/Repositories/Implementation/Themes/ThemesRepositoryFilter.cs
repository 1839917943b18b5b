using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using System.Linq.Expressions;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;

namespace ZaldeTec.Repositories.Implementation.Themes;

public sealed record ThemesRepositoryFilter : IQueryFilter<Theme>
{
	public PropertyFilter<bool> IsDefault { get; set; }
	public PropertyFilter<int> ThemeId { get; set; }

	/// <summary>
	/// Binds IsDefault to Theme.IsDefault and ThemeId to Theme.Id.
	/// </summary>
	public IEnumerable<Expression<Func<Theme, bool>>> GetFilters() => Bind<Theme>(this, bindings =>
	{
		bindings
			.Add(IsDefault, x => x.IsDefault)
			.Add(ThemeId, x => x.Id);
	});
}
