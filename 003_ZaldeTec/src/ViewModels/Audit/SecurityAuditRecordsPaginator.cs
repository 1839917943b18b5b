/*
 * One page of security audit records, built on BasePaginator, as a list.
 */
using System.Collections.Generic;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.ViewModels.Audit;

public class SecurityAuditRecordsPaginator : BasePaginator
{
    public List<SecurityAuditViewModel> AuditRecords { get; set; }
}
