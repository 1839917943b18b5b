/*
 * One page of event audit records, built on BasePaginator, as a list.
 */
using System.Collections.Generic;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.ViewModels.Audit;

public class EventAuditRecordsPaginator : BasePaginator
{
    public List<EventAuditViewModel> AuditRecords { get; set; }
}
