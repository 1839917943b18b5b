/*
 * Renders a dashboard item, a dashboard or a whole application to PDF. Each method takes the
 * item's id, an IResponseContext, the PDF options, a ProcessType that defaults to Ordinary and an
 * optional cancellation token, and returns the export content wrapped in an IOperationResult. The
 * options type is the same IPdfGenerateOptions that IPdfGenerator takes.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services.Exports;

public interface IExportPdfService
{
    Task<IOperationResult<IExportContent>> ExportDashboardItemPdf(int itemId,
        IResponseContext context,
        IPdfGenerateOptions options,
        ProcessType processType = ProcessType.Ordinary,
        CancellationToken cToken = default);

    Task<IOperationResult<IExportContent>> ExportDashboardPdf(int dashboardId,
        IResponseContext context,
        IPdfGenerateOptions options,
        ProcessType processType = ProcessType.Ordinary,
        CancellationToken cToken = default);

    /// <summary>
    /// The application is identified by a Guid, while dashboards and dashboard items use int ids.
    /// </summary>
    Task<IOperationResult<IExportContent>> ExportApplicationPdf(Guid applicationId,
        IResponseContext context,
        IPdfGenerateOptions options,
        ProcessType processType = ProcessType.Ordinary,
        CancellationToken cToken = default);
}
