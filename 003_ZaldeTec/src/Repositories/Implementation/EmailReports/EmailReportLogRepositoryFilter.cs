/*
 * Chooses which e-mail report logs a query returns, and GetFilters turns the set filters into
 * expressions over EmailReportLog for the repository's ApplyFilter.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Reports.Mail;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.EmailReports
{
    /// <summary>
    ///     Фильтр <see cref="EmailReportLog"/>
    /// </summary>
    public sealed record EmailReportLogRepositoryFilter : IQueryFilter<EmailReportLog>
    {
        /// <summary>
        /// Id <see cref="EmailReportLog.EmailReport"/>
        /// </summary>
        public PropertyFilter<int> EmailReportId { get; set; }

        /// <inheritdoc />
        public IEnumerable<Expression<Func<EmailReportLog, bool>>> GetFilters()
            => this.Bind(bindings =>
            {
                // Binds the EmailReportId filter to the entity's EmailReportId member, and this is
                // the only condition bound.
                bindings.Add(EmailReportId, x => x.EmailReportId);
            });
    }
}
