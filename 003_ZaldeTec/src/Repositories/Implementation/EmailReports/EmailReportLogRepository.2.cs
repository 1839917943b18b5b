/*
 * Reads and adds email report log rows through the shared database context, and wraps every
 * outcome in an OperationResult so callers get a success or error value instead of an exception.
 * Reads are untracked, and the caller's filter record supplies the where-clauses through
 * ApplyFilter.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.Reports.Mail;
using ZaldeTec.Repositories.Interfaces.EmailReports;

namespace ZaldeTec.Repositories.Implementation.EmailReports;

public sealed class EmailReportLogRepository(ZaldeTecDatabaseContext db) : IEmailReportLogRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;

    public async Task<OperationResult<List<EmailReportLog>>> GetAllWhereAsync(EmailReportLogRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            return OperationResult.Success(
                await _db.EmailReportLogs
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken));
        }
        catch (Exception ex)
        {
            // Any exception is returned as an error result, including a cancellation raised
            // through cToken.
            return OperationResult.Error<List<EmailReportLog>>(ex);
        }
    }

    public async Task<OperationResult<EmailReportLog>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // FirstOrDefaultAsync yields null for an unknown id, so a missing row comes back as a
            // success holding null, not as NotFound.
            return OperationResult.Success(await _db.EmailReportLogs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cToken));
        }
        catch (Exception ex)
        {
            return OperationResult.Error<EmailReportLog>(ex);
        }
    }

    public async Task<OperationResult<EmailReportLog>> CreateAsync(EmailReportLog entity, CancellationToken cToken = default)
    {
        try
        {
            _db.EmailReportLogs.Add(entity);
            await _db.SaveChangesAsync(cToken);
            // The same instance that was added is returned, so a key that EF sets during
            // SaveChangesAsync is visible on it.
            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<EmailReportLog>(ex);
        }
    }

}
