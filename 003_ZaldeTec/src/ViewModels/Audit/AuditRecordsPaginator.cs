/*
 * One page of general audit records, built on BasePaginator.
 */
using System.Collections.Generic;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.ViewModels.Audit;

public class AuditRecordsPaginator : BasePaginator
{
    public List<AuditViewModel> AuditRecords { get; set; }
}
