/*
 * Contract for email reports that works on the database entity itself, not a repository model.
 * Every call returns an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Reports.Mail;

namespace ZaldeTec.Repositories.Interfaces.EmailReports;

/// <summary>
/// Data access for email reports.
/// </summary>
public interface IEmailReportsRepository
{
    Task<OperationResult<EmailReport>> CreateAsync(EmailReport entity, CancellationToken cToken = default);

    Task<OperationResult<EmailReport>> UpdateAsync(int id, EmailReport entity, CancellationToken cToken = default);

    Task<OperationResult<EmailReport>> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<EmailReport>> GetByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Synchronous: hands back an unexecuted query for the caller to compose and run.
    /// </summary>
    OperationResult<IQueryable<EmailReport>> GetAllQueryable();
}
