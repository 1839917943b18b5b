/*
 * Selects email report log rows: Bind turns the EmailReportId filter into an expression over the
 * entity's EmailReportId, which the repository applies through ApplyFilter.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.Reports.Mail;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.EmailReports;

public sealed record EmailReportLogRepositoryFilter : IQueryFilter<EmailReportLog>
{
    public PropertyFilter<int> EmailReportId { get; set; } = default;
    public IEnumerable<Expression<Func<EmailReportLog, bool>>> GetFilters()
    {
        return (this).Bind(bindings =>
        {
            bindings.Add(EmailReportId, x => x.EmailReportId);
        });
    }
}
