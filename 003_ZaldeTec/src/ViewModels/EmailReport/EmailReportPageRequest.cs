using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.EmailReport;

/// <summary>
/// Request of a page of the e-mail report list.
/// </summary>
public sealed record EmailReportPageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    EmailReportOrdering[]? Sort,
    EmailReportFilter? Filters)
    : IFullRequest<ZaldeTec.Database.Entities.Reports.Mail.EmailReport, EmailReportFilter, EmailReportOrdering>
{
    /// <summary>
    /// Search text is matched against Name and Description.
    /// </summary>
    public IEnumerable<Expression<Func<ZaldeTec.Database.Entities.Reports.Mail.EmailReport, string?>>> GetSearchProperties()
        => this.Props(x => x.Name, x => x.Description);
}

/// <summary>
/// Sort order of the e-mail report list; the same columns as <see cref="EmailReportFilter"/>.
/// </summary>
public record EmailReportOrdering : IQueryOrdering<ZaldeTec.Database.Entities.Reports.Mail.EmailReport>
{
    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection EndDate { get; set; }

    public SortDirection DateCreated { get; set; }

    public SortDirection IsActive { get; set; }

    public IEnumerable<PropertySort<ZaldeTec.Database.Entities.Reports.Mail.EmailReport>> GetOrdering() =>
        this.Bind(bindings =>
        {
            // Blank texts sort as null; others compare trimmed and lowercased.
            bindings.Add(this.Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            bindings.Add(this.Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(this.EndDate, x => x.EndDate);
            bindings.Add(this.DateCreated, x => x.DateCreated);
            // The same rule as the filter: reports without a cron schedule are always active.
            bindings.Add(this.IsActive, x => !x.IsCron || x.EndDate == null || x.EndDate >= DateOnly.FromDateTime(DateTime.Now));
        });
}
