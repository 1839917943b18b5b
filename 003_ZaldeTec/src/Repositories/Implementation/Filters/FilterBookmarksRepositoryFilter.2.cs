/*
 * Holds optional criteria for querying FilterBookmark entities and turns each one that is set into
 * a predicate expression. Scalar criteria are bound to entity properties through Bind, while
 * DataSetFieldIds becomes Exists checks over the bookmark's link rows and each link's
 * Filter.DataSetFieldId.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.DataConfigsAdditional.Filters;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class FilterBookmarksRepositoryFilter :
	IQueryFilter<FilterBookmark>,
	IQueryFilter
{
	public PropertyFilter<int>? FilterBookmarkId { get; set; }
	public PropertyFilter<int>? ApplicationId { get; set; }
	public StringFilter? Name { get; set; }
	public PropertyFilter<bool>? IsAnalyticalNote { get; set; }
	public CollectionFilter<int>? DataSetFieldIds { get; set; }
	public PropertyFilter<int>? DataSetFieldId { get; set; }


	public IEnumerable<Expression<Func<FilterBookmark, bool>>> GetFilters()
	{
		var expressions = new List<Expression<Func<FilterBookmark, bool>>>();

		expressions.AddRange(this.Bind(bindings =>
		{
			bindings.Add(FilterBookmarkId, x => x.Id);
			bindings.Add(ApplicationId, x => x.ApplicationId);
			bindings.Add(Name, x => x.Name);
			bindings.Add(IsAnalyticalNote, x => x.IsAnalyticalNote);
		}));

		if (DataSetFieldIds is not null)
		{
			if (DataSetFieldIds.Contains.TryGetValue(out var value))
			{
				// Contains 7 keeps a bookmark when any of its links reaches a filter on data set
				// field 7.
				expressions.Add(x => x.Filters.Exists(w => w.Filter.DataSetFieldId == value));
			}

			if (DataSetFieldIds.ContainsAny.TryGetValue(out var values))
			{
				expressions.Add(x =>
					x.Filters.Exists(fr => values.Contains(fr.Filter.DataSetFieldId)));
			}

			// ContainsAll [3, 5] needs one link on field 3 and one on field 5, whereas ContainsAny
			// [3, 5] needs only either of them.
			if (DataSetFieldIds.ContainsAll.TryGetValue(out var allValues))
			{
				expressions.Add(x =>
					allValues.All(
						val => x.Filters.Exists(fr => fr.Filter.DataSetFieldId == val)));
			}
		}

		return expressions;
	}
}
