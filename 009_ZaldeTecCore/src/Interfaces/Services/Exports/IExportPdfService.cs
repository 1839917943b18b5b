/*
 * Exports PDFs for four kinds of target: a generic resource by type and id, a dashboard item, a
 * dashboard, and an application by Guid. Each call takes a response context and PDF options, and
 * returns an operation result holding export content. Process type defaults to Ordinary, and
 * cancellation is optional.
 */
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services.Exports;

public interface IExportPdfService
{
    /// <summary>
    /// The resource type is passed as a plain int, not as an enum.
    /// </summary>
    Task<IOperationResult<IExportContent>> ExportResourcePdfAsync(
        int resourceType,
        int resourceId,
        IResponseContext context,
        IPdfGenerateOptions options,
        Enums.ProcessType processType = Enums.ProcessType.Ordinary,
        CancellationToken cToken = default);

    Task<IOperationResult<IExportContent>> ExportDashboardItemPdf(
        int itemId,
        IResponseContext context,
        IPdfGenerateOptions options,
        Enums.ProcessType processType = Enums.ProcessType.Ordinary,
        CancellationToken cToken = default);

    Task<IOperationResult<IExportContent>> ExportDashboardPdf(
        int dashboardId,
        IResponseContext context,
        IPdfGenerateOptions options,
        Enums.ProcessType processType = Enums.ProcessType.Ordinary,
        CancellationToken cToken = default);

    Task<IOperationResult<IExportContent>> ExportApplicationPdf(
        Guid applicationId,
        IResponseContext context,
        IPdfGenerateOptions options,
        Enums.ProcessType processType = Enums.ProcessType.Ordinary,
        CancellationToken cToken = default);
}
