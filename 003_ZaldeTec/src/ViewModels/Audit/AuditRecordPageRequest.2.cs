/*
 * A paged audit-record request combining page number and size, free search text, an array of
 * orderings and a filter.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
namespace ZaldeTec.ViewModels.Audit;

public sealed record AuditRecordPageRequest(
	int? PageNumber,
	int? PageSize,
	string SearchText,
	AuditRecordOrdering[] Sort,
	AuditRecordFilter Filters
) : IFullRequest<Models.AuditRecord, AuditRecordFilter, AuditRecordOrdering>
{

	#region IQuerySearchFilter<T>

	/// <summary>
	/// SearchText is applied only to these three columns.
	/// </summary>
	public IEnumerable<Expression<Func<Models.AuditRecord, string>>> GetSearchProperties() =>
		(this as IQuerySearchFilter<Models.AuditRecord>).Props(
			x => x.UserName,
			x => x.Section,
			x => x.EntityName
		);

	#endregion
}
