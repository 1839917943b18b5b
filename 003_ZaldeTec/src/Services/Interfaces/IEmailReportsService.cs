/*
 * Declares create, read, update, delete, paging and sending operations for EmailReport entities.
 * Most of them wrap their result in IOperationResult. GetAllAsync instead returns a concrete
 * OperationResult holding an IQueryable, and SendMessageAsync returns no result.
 */
using System.Globalization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.ViewModels.EmailReport;

namespace ZaldeTec.Services.Interfaces;

public interface IEmailReportsService
{
	Task<IOperationResult<EmailReport>> CreateAsync(
			EmailReport entity, CancellationToken cToken = default);

	Task<IOperationResult<EmailReport>> DeleteAsync(int id, CancellationToken cToken = default);

	Task<OperationResult<IQueryable<EmailReport>>> GetAllAsync(CancellationToken cToken = default);

	Task<IOperationResult<EmailReport>> GetAsync(int id, CancellationToken cToken = default);

	/// <summary>
	/// Returns a PagedList of EmailReportResponse view models rather than entities.
	/// </summary>
	Task<IOperationResult<PagedList<EmailReportResponse>>> GetEmailReportsPageAsync(
			EmailReportPageRequest request, CancellationToken cToken = default);

	/// <summary>
	/// baseUrl is passed as its scheme and host; culture is supplied per call.
	/// </summary>
	Task SendMessageAsync(
			int emailReportId,
			string userId,
			(string Scheme, string Host) baseUrl,
			CultureInfo culture,
			CancellationToken cToken = default);

	/// <summary>
	/// The id is passed separately from the entity, so the record to update is named explicitly.
	/// </summary>
	Task<IOperationResult<EmailReport>> UpdateAsync(
			int id, EmailReport entity, CancellationToken cToken = default);
}
