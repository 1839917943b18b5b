/*
 * Sort options for audit records: each property holds a direction for one column, and GetOrdering
 * pairs every direction with a key selector through Bind, yielding the property sorts a query
 * applies.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record AuditRecordOrdering : IQueryOrdering<AuditRecord> {
	public SortDirection ActionTime { get; set; }

	public SortDirection ExitTime { get; set; }

	public SortDirection SessionTime { get; set; }
	
	public SortDirection UserName { get; set; }

	public SortDirection Section { get; set; }

	public SortDirection EntityId { get; set; }

	public SortDirection EntityName { get; set; }

	public SortDirection AccessStatus { get; set; }

	public IEnumerable<PropertySort<AuditRecord>> GetOrdering() => this.Bind(bindings => {
		bindings.Add(this.ActionTime, x => x.ActionTime);
		bindings.Add(this.ExitTime, x => x.ExitTime);
		// Session length in seconds from action to exit; an exit 90 seconds after the action gives
		// 90.0, and records without an exit time sort as 0.0.
		bindings.Add(this.SessionTime, x => x.ExitTime.HasValue ? (x.ExitTime - x.ActionTime).Value.TotalSeconds : 0.0);
		// Blank or whitespace-only values become null and others are trimmed, so "  abc" sorts
		// with "abc" and empty entries group together.
		bindings.Add(this.UserName, x => string.IsNullOrWhiteSpace(x.UserName) ? null : x.UserName.Trim());
		bindings.Add(this.Section, x => string.IsNullOrWhiteSpace(x.Section) ? null : x.Section.Trim());
		bindings.Add(this.EntityId, x => string.IsNullOrWhiteSpace(x.EntityId) ? null : x.EntityId.Trim());
		bindings.Add(this.EntityName, x => string.IsNullOrWhiteSpace(x.EntityName) ? null : x.EntityName.Trim());
		bindings.Add(this.AccessStatus, x => x.AccessStatus);
	});
}
