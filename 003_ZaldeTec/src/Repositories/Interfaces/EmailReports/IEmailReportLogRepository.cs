using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Repositories.Implementation.EmailReports;

namespace ZaldeTec.Repositories.Interfaces.EmailReports;

/// <summary>
/// Data access for email report log.
/// </summary>
public interface IEmailReportLogRepository :
    IWhereFilterRepository<EmailReportLogRepositoryFilter, int, OperationResult<List<EmailReportLog>>>,
    IGetByIdRepository<int, OperationResult<EmailReportLog>>,
    ICreateRepository<EmailReportLog, int, OperationResult<EmailReportLog>>
{
}
