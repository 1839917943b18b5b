/*
 * Paged audit-record request that combines page number and size, search text, a sort list and
 * filters.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public sealed record AuditRecordPageRequest(int? PageNumber, int? PageSize, string? SearchText, AuditRecordOrdering[]? Sort, AuditRecordFilter? Filters) :
	IFullRequest<AuditRecord, AuditRecordFilter, AuditRecordOrdering> {
	/// <summary>
	/// Free-text search matches only user name, section and entity name, not entity id.
	/// </summary>
	public IEnumerable<System.Linq.Expressions.Expression<Func<AuditRecord, string?>>>? GetSearchProperties() =>
		this.Props(x => x.UserName, x => x.Section, x => x.EntityName);
}
