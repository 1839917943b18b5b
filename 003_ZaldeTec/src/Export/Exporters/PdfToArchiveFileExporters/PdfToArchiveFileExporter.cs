/*
 * Exports one resource to PDF, stores the result in an archive, and writes an audit record for the
 * outcome. ExportResourceAsync builds PDF options, calls the export service, then passes the
 * export content to the archiver. A non-success status from either step goes to
 * NotSuccessOperationAsync, which audits it unless it was cancelled and turns it into a string
 * result with an empty value. On success the export result is audited and the archive result is
 * returned. ExtractOperationInformation builds the audit details from the status, the result type
 * or the exception.
 */
using ZaldeTec.Audit.DTOs;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.ExportPDF.Exceptions;
using ZaldeTec.ExportPDF.Options;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Files;


namespace ZaldeTec.Export.Exporters.PdfToArchiveFileExporters {

    public class PdfToArchiveFileExporter : IPdfToArchiveFileExporter {
        private readonly IFilesArchiver _fileArchiver;
        private readonly IExportPdfService _exportPdfService;
        private readonly IAuditService _auditService;
        private readonly IPdfService _pdfService;
        /// <summary>
        /// Defaults to Ordinary. It is passed to the export service and stamped on every audit
        /// record this class writes.
        /// </summary>
        private readonly ProcessType _processType;
        private readonly IApplicationRepository _appRepo;

        public PdfToArchiveFileExporter(IFilesArchiver fileArchiver, IExportPdfService exportPdfService, IPdfService pdfService,
            IAuditService auditService, IApplicationRepository appRepo, ProcessType processType = ProcessType.Ordinary) {
            _exportPdfService = exportPdfService;
            _fileArchiver = fileArchiver;
            _auditService = auditService;
            _pdfService = pdfService;
            _processType = processType;
            _appRepo = appRepo;
        }

        /// <summary>
        /// Returns the archiver's string result on success. Otherwise it returns the failing step's
        /// status and exception with an empty string value. The archive step runs only if the
        /// export succeeded.
        /// </summary>
        public virtual async Task<IOperationResult<string>> ExportResourceAsync(DTOs.ExportsDTOs.PdfToArchiveFileExportDto dto, CancellationToken cToken = default) {
            try {
                var pdfOptions = _pdfService.PreparePdfGenerateOptions(dto.ExportOptions);

                // The resource type is passed as its underlying int value.
                var exportOperationResult = await _exportPdfService.ExportResourcePdfAsync((int)dto.ResourceType, dto.ResourceId, dto.Context, pdfOptions, _processType, cToken);
                if (exportOperationResult.Status != StatusOperation.Success) {
                    return await NotSuccessOperationAsync(exportOperationResult, dto.ResourceType, dto.ResourceId, dto.Context.UserToken);
                }

                // The export content is wrapped in a target-typed new of the archiver's parameter
                // type.
                var archiveOperationResult = await _fileArchiver.SaveArchiveAsync(new(exportOperationResult.Result), cToken);
                if (archiveOperationResult.Status != StatusOperation.Success) {
                    return await NotSuccessOperationAsync(archiveOperationResult, dto.ResourceType, dto.ResourceId, dto.Context.UserToken);
                }
                // The audit uses the export result rather than the archive result, because only
                // IExportContent carries the item name and id for the record.
                return await SuccessOperationAsync(exportOperationResult, archiveOperationResult, dto.ResourceType, dto.ResourceId, dto.Context.UserToken);
            } catch (OperationCanceledException ex) {
                // Cancellation is returned as Aborted and is not audited. This catch comes first
                // so that the general catch below never sees OperationCanceledException.
                return new OperationResult<string>(StatusOperation.Aborted, ex, string.Empty);
            } catch (Exception ex) {
                // Any other exception is audited with its type name only and then rethrown. If the
                // audit call itself throws, that exception is the one that propagates.
                await AuditAsync(ex, dto.ResourceType, dto.ResourceId, dto.Context.UserToken);
                throw;
            }
        }

        /// <summary>
        /// A null orientation becomes Portrait and a null format becomes default(PdfPaperFormat).
        /// Width, height and culture pass through unchanged.
        /// </summary>
        public IPdfGenerateOptions PreparePdfGenerateOptions(PdfOrientation? orientation = PdfOrientation.Portrait, PdfPaperFormat? format = default(PdfPaperFormat), int? width = null, int? height = null, System.Globalization.CultureInfo? cultureInfo = null) {
            var paperOrientation = orientation ?? PdfOrientation.Portrait;
            return new PdfGenerateOptions(format ?? default, paperOrientation, cultureInfo, width, height);
        }

        private async Task<IOperationResult<string>> SuccessOperationAsync(IOperationResult<IExportContent> exportOperationResult, IOperationResult<string> archiveOperationResult, ResourceType resourceType, int resourceId,string userToken) {
            await AuditAsync(exportOperationResult, resourceType, resourceId, userToken);
            return archiveOperationResult;
        }

        /// <summary>
        /// No audit record is written for an Aborted status or an OperationCanceledException, which
        /// matches how ExportResourceAsync treats cancellation. The returned result keeps the
        /// original status and exception but replaces the value with an empty string.
        /// </summary>
        private async Task<IOperationResult<string>> NotSuccessOperationAsync<T>(IOperationResult<T> operationResult, ResourceType resourceType, int resourceId, string userToken) {
            if(operationResult?.Status != StatusOperation.Aborted && operationResult?.Exception is not OperationCanceledException) {
                await AuditAsync(operationResult, resourceType, resourceId, userToken);
            }

            return operationResult.Exception is null ?
                new OperationResult<string>(operationResult.Status, string.Empty) :
                new OperationResult<string>(operationResult.Status, operationResult.Exception, string.Empty);
        }

        /// <summary>
        /// The resource id is converted to a string as the default item id.
        /// ExtractOperationInformation may replace it with a value derived from the export content.
        /// </summary>
        private async Task AuditAsync<T>(IOperationResult<T> operationResult, ResourceType resourceType, int resourceId, string? userToken = null) {
            var operationInformation = await ExtractOperationInformation(operationResult, resourceType, resourceId.ToString());
            var record = new EventAuditRecordDto(Core.Enums.LoggableActions.LoggableAction.ExportData, GetOperationObjectName(resourceType), operationInformation, _processType, userToken);
            await _auditService.AddEventAuditRecordAsync(record);
        }
        /// <summary>
        /// Records only the exception type, with an empty item name and "Exception" as the status
        /// text. It returns the audit task directly rather than awaiting it.
        /// </summary>
        private Task AuditAsync(Exception ex, ResourceType resourceType, int resourceId, string? userToken = null) {
            string message = $"Unhandled exception. Type: {ex.GetType()}";
            var operationInformation = new OperationInformationDto(string.Empty, resourceId.ToString(), nameof(StatusOperation.Exception), message);

            var record = new EventAuditRecordDto(Core.Enums.LoggableActions.LoggableAction.ExportData, GetOperationObjectName(resourceType), operationInformation, _processType, userToken);
            return _auditService.AddEventAuditRecordAsync(record);
        }

        /// <summary>
        /// Maps a result to item name, item id, status text and message. For example, Success with
        /// IExportContent gives the content name, a resolved id and "Format: Pdf". NotFound gives a
        /// null name, the requested id and a per-type message. Any unmatched case falls to default,
        /// which keeps only the status.
        /// </summary>
        private async Task<OperationInformationDto> ExtractOperationInformation<T>(IOperationResult<T> operationResult, ResourceType resourceType, string itemId) {
            OperationInformationDto operationInformation;
            switch (operationResult.Status) {
                case StatusOperation.Success:
                    if (operationResult.Result is IExportContent exportContent) {
                        string itemName = exportContent.Info.Name;
                        itemId = await GetResourceIdForAuditAsync(resourceType, exportContent.Info);
                        operationInformation = new OperationInformationDto(itemName, itemId, nameof(StatusOperation.Success), "Format: Pdf");
                        break;
                    }
                    // A successful string result has no item details, so name and id are left
                    // null.
                    if (operationResult.Result is string) {
                        operationInformation = new OperationInformationDto(null, null, nameof(StatusOperation.Success), "Format: Pdf");
                        break;
                    }
                    goto default;

                // An access denial is recorded with "Exception" as the status text and
                // AccessDenied as the message. The item name is only known when export content
                // came back with the denial.
                case StatusOperation.AccessDenied:
                    if (operationResult.Result is IExportContent exportContentWithDenied) {
                        string itemName = exportContentWithDenied.Info.Name;
                        itemId = await GetResourceIdForAuditAsync(resourceType, exportContentWithDenied.Info);
                        operationInformation = new OperationInformationDto(itemName, itemId, nameof(StatusOperation.Exception), $"{nameof(StatusOperation.AccessDenied)}");
                        break;
                    }
                    operationInformation = new OperationInformationDto(null, itemId, nameof(StatusOperation.Exception), $"{nameof(StatusOperation.AccessDenied)}");
                    break;


                case StatusOperation.Exception:
                    // These two exception types carry the item's own name and id, so the record
                    // can identify the item even though no result content exists.
                    if (operationResult.Exception is AccessDeniedWithExportException e1) {
                        operationInformation = new OperationInformationDto(e1.Name, e1.Id.ToString(), nameof(StatusOperation.Exception), $"{nameof(StatusOperation.AccessDenied)}");
                        break;
                    }
                    if (operationResult.Exception is BrowserNotInstalledWithInfoException e2) {
                        operationInformation = new OperationInformationDto(e2.Name, e2.Id.ToString(), nameof(StatusOperation.Exception), "Browser is not installed");
                        break;
                    }
                    // Any other exception falls to default, so its type and message are not
                    // included here.
                    goto default;

                case StatusOperation.NotFound:
                    operationInformation = new OperationInformationDto(null, itemId, nameof(StatusOperation.Exception), GetNotFoundMessage(resourceType));
                    break;

                default:
                    operationInformation = new OperationInformationDto(null, null, nameof(StatusOperation.Exception), $"Status: {operationResult.Status}");
                    break;
            }
            return operationInformation;
        }

        /// <summary>
        /// Unknown resource types all share the generic "Other Resource" message.
        /// </summary>
        private string GetNotFoundMessage(ResourceType resourceType) {
            switch (resourceType) {
                case ResourceType.Application: return "Application is not found";
                case ResourceType.Dashboard: return "Dashboard is not found";
                case ResourceType.DashboardItem: return "Dashboard item is not found";
                default: return "Other Resource";
            }
        }

        /// <summary>
        /// Supplies the object name for every audit record. Resource types other than the three
        /// listed are all recorded as "Other Resource".
        /// </summary>
        private string GetOperationObjectName(ResourceType resourceType) {
            switch (resourceType) {
                case ResourceType.Application: return "application";
                case ResourceType.Dashboard: return "dashboard";
                case ResourceType.DashboardItem: return "dashboardItem";
                default: return "Other Resource";
            }
        }

        /// <summary>
        /// For an Application, the id is looked up through the repository and its ExternalId is
        /// recorded instead. For example, an entity id of 42 records that app's ExternalId rather
        /// than "42". Every other type records entity.Id as it stands.
        /// </summary>
        private async Task<string> GetResourceIdForAuditAsync(ResourceType resourceType, ISimpleEntity entity) {
            switch (resourceType) {
                case ResourceType.Application: {
                    var app = await _appRepo.GetAppAsync(entity.Id);
                    return app.ExternalId.ToString();
                }
                case ResourceType.Dashboard: return entity.Id.ToString();
                case ResourceType.DashboardItem: return entity.Id.ToString();
                default: return entity.Id.ToString();
            }
        }
    }
}
