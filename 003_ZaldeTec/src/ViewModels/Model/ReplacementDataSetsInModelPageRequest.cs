/*
 * Request carrying nullable page number, page size and search text for replacement data sets.
 */
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Model
{
	public sealed record ReplacementDataSetsInModelPageRequest(
		int? PageNumber,
		int? PageSize,
		string SearchText) :
		IQueryPaging,
		IQuerySearchFilter;
}
