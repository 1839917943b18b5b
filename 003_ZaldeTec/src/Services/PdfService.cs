/*
 * Turns an export request into an in-memory PDF. A report access token is fetched for the
 * requesting user, and the request's export options are turned into generate options. The resource
 * is then exported through the PDF export service as a background process. Cancellation or abort
 * from the export is rethrown to the caller. Otherwise the exported bytes are returned. The
 * options-building overloads are public too, so callers can also build generate options without
 * exporting.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using System.Globalization;

namespace ZaldeTec.Services
{
    /// <summary>
    /// PDF service exports resource to PDF
    /// </summary>
    public sealed class PdfService : IPdfService
    {
        private readonly IJwtSecurityTokenService _tokenService;
        private readonly IExportPdfService _exportPdfService;
        private readonly ILogger<PdfService> _logger;
        private readonly IApplicationRepository _appRepo;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tokenService"><see cref="IJwtSecurityTokenService"/></param>
        /// <param name="exportPdfService"><see cref="IExportPdfService"/></param>
        /// <param name="logger"><see cref="ILogger"/></param>
        /// <param name="appRepo"><see cref="IApplicationRepository"/></param>
        public PdfService(IJwtSecurityTokenService tokenService, IExportPdfService exportPdfService, ILogger<PdfService> logger, IApplicationRepository appRepo)
        {
            _tokenService = tokenService;
            _exportPdfService = exportPdfService;
            _logger = logger;
            _appRepo = appRepo;
        }

        /// <inheritdoc />
        public async Task<MemoryStream> GeneratePdfAsync(PdfGenerationRequest pdfRequest, CancellationToken cToken = default)
        {
            _logger.LogInformation("{ResourceType}: {ResourceId}, Launch browser", pdfRequest.ResourceType, pdfRequest.ResourceId);
            // The token travels with the two base URL parts inside the ResponseContextDto passed
            // to the export.
            var accessToken = await _tokenService.GetAccessTokenForReportAsync(pdfRequest.UserId, 15);

            var operation = default(IOperationResult<ZaldeTec.Core.Interfaces.FileContents.IExportContent>);

            var exportOptions = pdfRequest.ExportOptions;
            var pdfGenerateOptions = PreparePdfGenerateOptions(exportOptions);

            operation = await _exportPdfService.ExportResourcePdfAsync((int)pdfRequest.ResourceType, pdfRequest.ResourceId, new ResponseContextDto(pdfRequest.BaseUrl.Item1, pdfRequest.BaseUrl.Item2, accessToken), pdfGenerateOptions, ZaldeTec.Core.Enums.ProcessType.Background, cToken);

            // Only an Aborted status, or an Exception status whose exception is an
            // OperationCanceledException, is rethrown. Every other status goes on to read
            // operation.Result.
            if (operation?.Status is StatusOperation.Aborted || (operation?.Status is StatusOperation.Exception && operation.Exception is OperationCanceledException))
            {
                throw operation.Exception;
            }

            // The stream wraps the exported byte array with its position at 0, so callers can read
            // it from the start without seeking.
            return new MemoryStream(operation.Result.FileContent.Content);
        }

        /// <inheritdoc />
        public IPdfGenerateOptions PreparePdfGenerateOptions(PdfExportOptionsDto exportOptionsDto)
        {
            // Forwards each DTO field to the nullable overload, which fills in the fallbacks.
            return PreparePdfGenerateOptions(exportOptionsDto.Orientation, exportOptionsDto.Format, exportOptionsDto.Width, exportOptionsDto.Height, exportOptionsDto.CultureInfo);
        }

        /// <inheritdoc />
        public IPdfGenerateOptions PreparePdfGenerateOptions(PdfOrientation? orientation = PdfOrientation.Landscape, PdfPaperFormat? format = PdfPaperFormat.A4, int? width = null, int? height = null, CultureInfo cultureInfo = null)
        {
            // A caller can pass null explicitly and skip the parameter default, so Landscape is
            // applied here again. Format is handled differently: a null format becomes the enum's
            // zero value, not the A4 parameter default. For example, (null, null) yields Landscape
            // with format default(PdfPaperFormat).
            var _orientation = orientation ?? PdfOrientation.Landscape;

            return new ExportPDF.Options.PdfGenerateOptions(format ?? default, _orientation, cultureInfo, width, height);
        }
    }
}
