/*
 * Renders one application, dashboard or dashboard item to PDF, saves it as an archive, and writes
 * a DataExport audit record for the outcome. ExportResourceAsync builds the page options, asks
 * IExportPdfService for the content, and hands that content to IFilesArchiver. Each exit writes
 * exactly one audit record: on success or failure through SuccessOperationAsync or
 * NotSuccessOperationAsync, and on an exception through the exception overload of AuditAsync,
 * after which the exception is rethrown. ExtractOperationInformation turns an operation result
 * into the item name, id, outcome and message stored in the audit record. The configured
 * ProcessType is passed both to the PDF service and to every audit record.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.AuditDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.ExportPDF.Contents;
using ZaldeTec.ExportPDF.Exceptions;
using ZaldeTec.ExportPDF.Options;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Files;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Export.Exporters.PdfToArchiveFileExporters
{
    public class PdfToArchiveFileExporter : IPdfToArchiveFileExporter
    {
        #region fields
        private readonly IFilesArchiver _fileArchiver;
        private readonly IExportPdfService _exportPdfService;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Set once by the constructor, defaulting to External, and used unchanged for every export
        /// and audit made by this instance.
        /// </summary>
        private readonly ProcessType _processType;
        private readonly IApplicationRepository _appRepo;
        #endregion

        #region constructors
        public PdfToArchiveFileExporter(IFilesArchiver fileArchiver, IExportPdfService exportPdfService,
            IAuditService auditService, IApplicationRepository appRepo, ProcessType processType = ProcessType.External)
        {
            _exportPdfService = exportPdfService;
            _fileArchiver = fileArchiver;
            _auditService = auditService;
            _processType = processType;
            _appRepo = appRepo;
        }
        #endregion

        #region publicMethods
        /// <summary>
        /// On success the result is the archiver's own result. On failure the status (and
        /// exception, if any) is returned with an empty string as the result.
        /// </summary>
        public virtual async Task<IOperationResult<string>> ExportResourceAsync(PdfToArchiveFileExportDto dto,
            CancellationToken cToken = default)
        {
            try
            {
                var pdfGenerateOptions = PreparePdfGenerateOptions(dto.ExportOptions);

                IOperationResult<IExportContent> exportOperationResult;
                // For applications, ResourceId is an internal id, so the application is loaded
                // first and its ExternalId is what the PDF service receives. Dashboards and
                // dashboard items are passed ResourceId directly.
                if (dto.ResourceType == ResourceType.Application)
                {
                    var app = await _appRepo.GetAppAsync(dto.ResourceId, cToken);
                    exportOperationResult = await _exportPdfService.ExportApplicationPdf(app.ExternalId,
                        dto.Context, pdfGenerateOptions, _processType, cToken);
                }
                else
                {
                    // Any other resource type throws UnsupportedResourceTypeForPdfExport. The
                    // catch below audits and rethrows it, so no PDF or archive is produced.
                    exportOperationResult = dto.ResourceType switch
                    {
                        ResourceType.Dashboard => await _exportPdfService.ExportDashboardPdf(dto.ResourceId, dto.Context,
                            pdfGenerateOptions, _processType, cToken),
                        ResourceType.DashboardItem => await _exportPdfService.ExportDashboardItemPdf(dto.ResourceId,
                            dto.Context, pdfGenerateOptions, _processType, cToken),
                        _ => throw new UnsupportedResourceTypeForPdfExport(dto.ResourceType)
                    };
                }

                
                if (exportOperationResult.Status != StatusOperation.Success)
                {
                    return await NotSuccessOperationAsync(exportOperationResult, dto.ResourceType, dto.ResourceId,
                        dto.Context.UserToken);
                }

                var archive = new ArchiveSavingOptionsDto(exportOperationResult.Result);
                var archiveOperationResult = await _fileArchiver.SaveArchiveAsync(archive);
                // On success the audit uses the export content rather than the archive result, so
                // the record carries the rendered item's name and id.
                var operationResult = archiveOperationResult.Status switch
                {
                    StatusOperation.Success => await SuccessOperationAsync(exportOperationResult, archiveOperationResult,
                        dto.ResourceType,
                        dto.ResourceId,
                        dto.Context.UserToken),
                    _ => await NotSuccessOperationAsync(archiveOperationResult, dto.ResourceType, dto.ResourceId,
                        dto.Context.UserToken)
                };

                return operationResult;
            }
            catch(Exception ex)
            {
                await AuditAsync(ex, dto.ResourceType, dto.ResourceId, dto.Context.UserToken);
                throw;
            }
        }
        #endregion

        #region privateMethods
        /// <summary>
        /// Custom sizing is used only when both Width and Height are given; if either is missing,
        /// A4 is used with the requested orientation and culture. The tuple is passed height first:
        /// Width 800 and Height 600 give (600, 800).
        /// </summary>
        private IPdfGenerateOptions PreparePdfGenerateOptions(PdfExportOptionsDto exportOptionsDto)
        {
            return (exportOptionsDto.Width is null || exportOptionsDto.Height is null) ?
                new A4GenerateOptions { Orientation = exportOptionsDto.Orientation, CultureInfo = exportOptionsDto.CultureInfo } :
                new CustomGenerateOptions((exportOptionsDto.Height.Value, exportOptionsDto.Width.Value),
                exportOptionsDto.Orientation,
                exportOptionsDto.CultureInfo);
        }

        /// <summary>
        /// Audits the export content first and only then returns the archive result, so the audit
        /// completes before the caller gets the path.
        /// </summary>
        private async Task<IOperationResult<string>> SuccessOperationAsync(
            IOperationResult<IExportContent> exportOperationResult,
            IOperationResult<string> archiveOperationResult,
            ResourceType resourceType,
            int resourceId,
            string userToken)
        {
            await AuditAsync(exportOperationResult, resourceType, resourceId, userToken);
            return archiveOperationResult;
        }

        /// <summary>
        /// The generic parameter lets both the export result and the archive result be audited and
        /// converted here.
        /// </summary>
        private async Task<IOperationResult<string>> NotSuccessOperationAsync<T>(IOperationResult<T> operationResult,
            ResourceType resourceType, int resourceId, string userToken)
        {
            await AuditAsync(operationResult, resourceType, resourceId, userToken);
            return operationResult.Exception is null ?
                new OperationResult<string>(operationResult.Status, string.Empty) :
                new OperationResult<string>(operationResult.Status, operationResult.Exception, string.Empty);
        }

        /// <summary>
        /// Builds a DataExport audit record whose object name comes from the resource type and
        /// whose details come from ExtractOperationInformation.
        /// </summary>
        private Task AuditAsync<T>(IOperationResult<T> operationResult,
            ResourceType resourceType,
            int resourceId,
            string userToken = null)
        {
            var operationInfo = ExtractOperationInformation(operationResult, resourceType, resourceId);
            var auditRecord = new EventAuditRecordDto(LoggableAction.DataExport, GetOperationObjectName(resourceType),
                operationInfo, _processType, userToken);

            return _auditService.AddEventAuditRecordAsync(auditRecord);
        }

        private Task AuditAsync(Exception ex,
           ResourceType resourceType,
           int resourceId,
           string userToken = null)
        {
            var message = $"Unhandled exception. Type: {ex.GetType()}";
            // No item name is available here, so the name is empty, the id is the requested
            // resourceId and the outcome is "Failed".
            var operationInfo = new OperationInformationDto(string.Empty, resourceId, "Failed", message);
            var auditRecord = new EventAuditRecordDto(LoggableAction.DataExport, GetOperationObjectName(resourceType),
               operationInfo, _processType, userToken);

            return _auditService.AddEventAuditRecordAsync(auditRecord);
        }

        /// <summary>
        /// Arms are tested in order, so the first match decides the record. A Success whose result
        /// is neither export content nor a string falls through to the last arm and is recorded as
        /// "Failed" with "Status: Success". An UnexpectedError with any other exception type also
        /// ends there, with a null id. PermissionDenied and NotFound fall back to the requested
        /// itemId when no content names the item.
        /// </summary>
        private OperationInformationDto ExtractOperationInformation<T>(IOperationResult<T> operationResult,
            ResourceType resourceType,
            int itemId)
        {
            return operationResult.Status switch
            {
                StatusOperation.Success when operationResult.Result is IExportContent content =>
                    new OperationInformationDto(content.Info.Name, content.Info.Id, "Success", "Format: Pdf"),
                StatusOperation.Success when operationResult.Result is string =>
                    new OperationInformationDto(null, null, "Success", "Format: Pdf"),
                StatusOperation.PermissionDenied => operationResult.Result is IExportContent exceptionItem ?
                    new OperationInformationDto(exceptionItem.Info.Name, exceptionItem.Info.Id, "Failed",
                    "AccessDenied") :
                    new OperationInformationDto(null, itemId, "Failed", "AccessDenied"),
                StatusOperation.UnexpectedError when operationResult.Exception is AccessDeniedWithExportException unexpectedItem =>
                    new OperationInformationDto(unexpectedItem.Name, unexpectedItem.Id,
                    "Failed", "AccessDenied"),
                StatusOperation.UnexpectedError when operationResult.Exception is BrowserNotInstalledWithInfoException exItem =>
                    new OperationInformationDto(exItem.Name, exItem.Id, "Failed", "Browser is not installed"),
                StatusOperation.NotFound =>
                    new OperationInformationDto(null, itemId, "Failed", GetNotFoundMessage(resourceType)),
                _ => new OperationInformationDto(null, null, "Failed", $"Status: {operationResult.Status}")
            };
        }

        /// <summary>
        /// Resource types without their own entry produce the text "Other Resource".
        /// </summary>
        private string GetNotFoundMessage(ResourceType resourceType)
        {
            return resourceType switch
            {
                ResourceType.Application => "Application is not found",
                ResourceType.Dashboard => "Dashboard is not found",
                ResourceType.DashboardItem => "Dashboard item is not found",
                _ => "Other Resource"
            };
        }

        /// <summary>
        /// Gives the lower-case object name stored in audit records, with "Other Resource" for
        /// unlisted types, matching the not-found messages above.
        /// </summary>
        private string GetOperationObjectName(ResourceType resourceType)
        {
            return resourceType switch
            {
                ResourceType.Application => "application",
                ResourceType.Dashboard => "dashboard",
                ResourceType.DashboardItem => "dashboardItem",
                _ => "Other Resource"
            };
        }
        #endregion
    }
}
