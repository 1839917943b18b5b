using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.EmailReport;

/// <summary>
/// A page of the e-mail report list: paging, search text (over id, name and description), sort
/// and filter.
/// </summary>
public sealed record EmailReportPageRequest(
    int? PageNumber,
    int? PageSize,
    string SearchText,
    EmailReportOrdering[] Sort,
    EmailReportFilter Filters)
    : IFullRequest<ZaldeTec.Database.Entities.Reports.Mail.EmailReport, EmailReportFilter, EmailReportOrdering>
{
    public IEnumerable<Expression<Func<ZaldeTec.Database.Entities.Reports.Mail.EmailReport, string>>> GetSearchProperties() => this.Props(
        x => x.Id.ToString(),
        x => x.Name,
        x => x.Description);
}
