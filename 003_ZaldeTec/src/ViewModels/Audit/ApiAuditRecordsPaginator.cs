/*
 * One page of API audit records, built on BasePaginator.
 */
using System.Collections.Generic;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.ViewModels.Audit;

public class ApiAuditRecordsPaginator : BasePaginator
{
    public List<ApiAuditViewModel> AuditRecords { get; set; }
}
