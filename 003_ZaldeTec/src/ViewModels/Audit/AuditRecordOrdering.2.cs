/*
 * Describes how audit records can be sorted. Each property holds the sort direction for one record
 * column, and GetOrdering pairs every direction with a key selector through the Bind extension, in
 * declaration order, yielding the sort list.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using ZaldeTec.Core.Query.Interfaces;
using static ZaldeTec.Core.Extensions.QueryOrderingExtension;
using static ZaldeTec.Core.Query.Interfaces.SortDirection;

namespace ZaldeTec.ViewModels.Audit;

public record AuditRecordOrdering : IQueryOrdering<Models.AuditRecord>
{

	public SortDirection ActionTime { get; set; }

	public SortDirection ExitTime { get; set; }

	public SortDirection SessionTime { get; set; }

	public SortDirection UserName { get; set; }

	public SortDirection Section { get; set; }

	public SortDirection EntityId { get; set; }

	public SortDirection EntityName { get; set; }

	public SortDirection AccessStatus { get; set; }

	#region IQueryOrdering

	/// <summary>
	/// The cast reaches the Bind extension, which is defined on the interface rather than on this
	/// record.
	/// </summary>
	public IEnumerable<PropertySort<Models.AuditRecord>> GetOrdering() =>
		(this as IQueryOrdering<Models.AuditRecord>).Bind(bindings =>
		{
			bindings.Add(ActionTime,
				x => x.ActionTime
			);


			bindings.Add(ExitTime,
				x => x.ExitTime
			);

			// Sorts by session length in seconds. For example, ActionTime 10:00:00 and ExitTime
			// 10:01:30 give 90. Records with no ExitTime get 0.0, so they sort together with
			// zero-length sessions.
			bindings.Add(SessionTime,
				x => x.ExitTime.HasValue
					? (x.ExitTime - x.ActionTime).Value.TotalSeconds
					: 0.0
			);


			// Blank or whitespace-only values become null so they group together. Other values are
			// trimmed so leading spaces don't change their order.
			bindings.Add(UserName,
				x => string.IsNullOrWhiteSpace(x.UserName)
					? null
					: x.UserName.Trim()
			);


			bindings.Add(Section,
				x => string.IsNullOrWhiteSpace(x.Section)
					? null
					: x.Section.Trim()
			);


			bindings.Add(EntityId,
				x => string.IsNullOrWhiteSpace(x.EntityId)
					? null
					: x.EntityId.Trim()
			);


			bindings.Add(EntityName,
				x => string.IsNullOrWhiteSpace(x.EntityName)
					? null
					: x.EntityName.Trim()
			);


			bindings.Add(AccessStatus,
				x => x.AccessStatus
			);
		});

	#endregion
}
