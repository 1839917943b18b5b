/*
 * Reads and writes e-mail report log rows through the injected database context and wraps every
 * outcome in an OperationResult instead of throwing. Reads run without change tracking and take
 * their conditions from an EmailReportLogRepositoryFilter via ApplyFilter. Create adds the given
 * entity and saves at once, so each call is its own unit of work. Any exception, including
 * cancellation through cToken, is caught and returned as an error result.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.EmailReports;

namespace ZaldeTec.Repositories.Implementation.EmailReports
{
    /// <summary>
    ///     Репозиторий <see cref="EmailReportLog"/>
    /// </summary>
    public sealed class EmailReportLogRepository
        : IEmailReportLogRepository,
          IWhereFilterRepository<EmailReportLogRepositoryFilter,
                                 int,
                                 OperationResult<List<EmailReportLog>>>,
          IGetByIdRepository<int, OperationResult<EmailReportLog>>,
          ICreateRepository<EmailReportLog,
                            int,
                            OperationResult<EmailReportLog>>
    {
        /// <summary>
        /// Every method uses this one context, so all calls on this repository share its change
        /// tracker.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;

        public EmailReportLogRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        /// <inheritdoc />
        public async Task<OperationResult<List<EmailReportLog>>> GetAllWhereAsync(EmailReportLogRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // AsNoTracking returns detached logs, so editing them and then calling SaveChanges
                // on this context would not write those edits.
                return OperationResult.Success(await _db.EmailReportLogs
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ToListAsync(cToken));
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult<EmailReportLog>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // When no row matches, FirstOrDefaultAsync yields null and that null is passed to
                // Success, because this method has no NotFound branch.
                return OperationResult.Success(await _db.EmailReportLogs
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id, cToken));
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult<EmailReportLog>> CreateAsync(EmailReportLog entity, CancellationToken cToken = default)
        {
            try
            {
                // The caller's own instance is added, so after SaveChangesAsync it carries the
                // values the database assigned, and that same object is returned.
                _db.EmailReportLogs.Add(entity);
                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success(entity);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }
    }
}
