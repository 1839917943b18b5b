using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.EmailReport;

/// <summary>
/// Sort of the e-mail report list, on the same columns as <see cref="EmailReportFilter"/>.
/// </summary>
public record EmailReportOrdering : IQueryOrdering<ZaldeTec.Database.Entities.Reports.Mail.EmailReport>
{
    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection EndDate { get; set; }

    public SortDirection DateCreated { get; set; }

    public IEnumerable<PropertySort<ZaldeTec.Database.Entities.Reports.Mail.EmailReport>> GetOrdering()
        => this.Bind(bindings =>
        {
            bindings.Add(Name, x => x.Name);
            bindings.Add(Description, x => x.Description);
            bindings.Add(EndDate, x => x.EndDate);
            bindings.Add(DateCreated, x => x.DateCreated);
        });
}
