/*
 * Serves the JWT-protected export endpoints under api/v0/export. The POST export endpoint maps the
 * request body to the older config shape and runs the data export service. It then writes audit
 * records and turns each failure status or exception type into its own HTTP status and localized
 * message. The three PDF "start" endpoints each build a PdfToArchiveFileExportDto through
 * PrepareDto and pass it to the background exporter chosen by the selection strategy. PrepareDto
 * reads the bearer token from the Authorization header and the culture from the request culture
 * feature, so both must be present on the current request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Export;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.ExportPDF.Exceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Repositories.Interfaces.Applications;
#pragma warning disable SWG098

namespace ZaldeTec.ApiControllers;

using Database.Entities;
using Core.Responses;
using SelectionStrategies;

/// <summary>
/// The authorize attribute applies to every action, so each endpoint needs a JWT bearer identity,
/// and all routes sit under api/v0/export.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[ApiController]
[Route("api/v0/export")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Export API")]
public sealed class ExportApiController : ControllerBase
{
    /// <summary>
    /// Typed on the older config view model, so ExportData must map the incoming new model to this
    /// shape before calling the service.
    /// </summary>
    private readonly IExportDataService<ExportDataConfigViewModelOld> _exportDataService;
    private readonly IExportPdfService _exportPdfService;
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<ExportApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAuditService _auditService;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    /// <summary>
    /// Keyed by ProcessType; this controller only ever asks it for ProcessType.Background, through
    /// the PdfToArchiveFileExporter property.
    /// </summary>
    private readonly ISelectionStrategy<IPdfToArchiveFileExporter, ProcessType> _selectionStrategyPdfToArchiveFileExporter;
    private readonly IApplicationRepository _appRepo;
    private readonly ILogger<ExportApiController> _logger;

    /// <summary>
    /// All dependencies come from dependency injection and are stored unchecked; none of them is
    /// null-tested here.
    /// </summary>
    public ExportApiController(
        IExportDataService<ExportDataConfigViewModelOld> exportDataService,
        IExportPdfService exportPdfService,
        IMapper mapper,
        IStringLocalizer<ExportApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IAuditService auditService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        ISelectionStrategy<IPdfToArchiveFileExporter, ProcessType> selectionStrategyPdfToArchiveFileExporter,
        IApplicationRepository appRepo,
        ILogger<ExportApiController> logger)
    {
        _exportDataService = exportDataService;
        _exportPdfService = exportPdfService;
        _mapper = mapper;
        _localizer = localizer;
        _localizerShared = localizerShared;
        _auditService = auditService;
        _traceEventsLogger = traceEventsLogger;
        _selectionStrategyPdfToArchiveFileExporter = selectionStrategyPdfToArchiveFileExporter;
        _appRepo = appRepo;
        _logger = logger;
    }


    /// <summary>Produce file content to download</summary>
    /// <param name="exportConfigNew">Context of exporting dashboard item</param>
    /// <returns>Exporting result</returns>
    [HttpPost]
    [TraceEventsCollecting]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.ExportData, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> ExportData([FromBody] ExportDataConfigViewModelNew exportConfigNew, CancellationToken ctx)
    {
        // Everything below works on the mapped old-shape config, so DashboardId and FileOptions
        // come from whatever the mapping produced.
        var exportConfig = _mapper.Map<ExportDataConfigViewModelOld>(exportConfigNew);
        int dashboardId = exportConfig.DashboardId;
        // The "ZALDETEC_" prefix is removed from the title, so "ZALDETEC_Sales" becomes "Sales".
        // This name is used only in the failure audit records. A null Title or FileOptions throws
        // here, before any export runs.
        string itemName = exportConfig.FileOptions.Title.Replace("ZALDETEC_", "");
        // Enum.GetName returns null for a FileType that is not a defined ExportFormat member, and
        // the success audit text then reads just "Format: ".
        string format = Enum.GetName(typeof(ExportFormat), exportConfig.FileOptions.FileType);

        // The request's cancellation token flows into the export, so an aborted request can cancel
        // the work.
        var operation = await _exportDataService.ExportDataAsync(exportConfig, ctx);

        // The exception is handed to the trace events logger before the status switch, so it is
        // set for every exception branch, including the ones that write no audit record.
        if (operation.Status == StatusOperation.Exception)
        {
            _traceEventsLogger.Exception = operation.Exception;
        }

        switch (operation.Status)
        {
            case StatusOperation.Success:
                // The success audit takes the item's name and id from the export result, while
                // failure audits use the stripped title and the dashboard id.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.ExportData,
                    "dashboardItem",
                    operation.Result.Info.Name,
                    operation.Result.Info.Id,
                    "Success",
                    "Format: " + format);
                // The flag is written with bool.ToString, so clients see "True" or "False" in
                // X-Rows-Limit-Reached.
                HttpContext.Response.Headers["X-Rows-Limit-Reached"] = operation.Result.IsDataRowsExportLimitReached.ToString();
               // Returns the raw bytes with the exporter's content type and no download file name,
               // which leaves naming to the client.
               return File(operation.Result.FileContent.Content, operation.Result.FileContent.ContentType);
            case StatusOperation.Exception:
                // The first case whose type pattern matches wins, so a derived exception type must
                // stay above any base type it shares with a later case.
                switch (operation.Exception)
                {
                    case AccessDeniedWithExportException accessDeniedWithExportException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.ExportData,
                            "dashboardItem",
                            itemName,
                            dashboardId,
                            "Failed",
                            $"Access denied for DataSet: {accessDeniedWithExportException.Name} (ID: {accessDeniedWithExportException.Id})");
                        // Access denied inside the export answers 403 with a
                        // ForbiddenResponse body. The NoAccess status below answers 403 with
                        // an ErrorResponse body.
                        return new JsonResult(new ForbiddenResponse<string>(_localizerShared["AccessDenied"].ToString())) { StatusCode = 403 };
                    // Unknown formula answers 400, with the formula name inserted into the
                    // localized FormulaNotFound text.
                    case FormulaNotFoundException formulaNotFoundException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.ExportData,
                            "dashboardItem",
                            itemName,
                            dashboardId,
                            "Failed",
                            "Formula " + formulaNotFoundException.FormulaName + " Not Found");
                        return BadRequest(new ErrorResponse(_localizer["FormulaNotFound", formulaNotFoundException.FormulaName].ToString()));
                    case FormulaCycleReferenceDetectException formulaCycleReferenceDetectException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.ExportData,
                            "dashboardItem",
                            itemName,
                            dashboardId,
                            "Failed",
                            "Formula " + formulaCycleReferenceDetectException.Formula + " have cycle reference");
                        // The same formula text fills both format slots of the
                        // FormulaHaveCycleReference resource.
                        return BadRequest(new ErrorResponse(_localizerShared["FormulaHaveCycleReference", formulaCycleReferenceDetectException.Formula, formulaCycleReferenceDetectException.Formula].ToString()));
                    case FieldNotFoundException fieldNotFoundException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.ExportData,
                            "dashboardItem",
                            itemName,
                            dashboardId,
                            "Failed",
                            "Field " + fieldNotFoundException.NotFoundField + " is not found");
                        // This message is built in English and not taken from a resource, unlike
                        // the neighbouring cases.
                        return BadRequest(new ErrorResponse("Field " + fieldNotFoundException.NotFoundField + " not found"));
                    case SpecifiedFieldsCouldNotBeConnectedException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.ExportData,
                            "dashboardItem",
                            itemName,
                            dashboardId,
                            "Failed",
                            "Specified fields could not be connected");
                        // Fields that cannot be joined answer 422 Unprocessable Entity, not 400.
                        return new JsonResult(new ErrorResponse(_localizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString())) { StatusCode = StatusCodes.Status422UnprocessableEntity };
                    case AllAliasesShouldBeUniqueException:
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.ExportData,
                            "dashboardItem",
                            itemName,
                            dashboardId,
                            "Failed",
                            "All aliases should be unique");
                        return BadRequest(new ErrorResponse(_localizerShared["AllAliasesShouldBeUnique"].ToString()));
                    // This case and the two that follow answer 400 without writing any audit
                    // record.
                    case FormulaMeasureException formulaMeasureException:
                        return BadRequest(new ErrorResponse(_localizerShared["FormulaMeasureException", formulaMeasureException.Formula, formulaMeasureException.Measure].ToString()));
                    case QueryHandleException queryHandleException:
                        // The failing query text goes back to the client in the extra dictionary
                        // under "query_string", next to the localized message.
                        return BadRequest(new ErrorResponse(_localizer["QueryHandlerError", queryHandleException.Message].ToString(), new Dictionary<string, string> { { "query_string", queryHandleException.Query } }));
                    case Exceptions.Concrete.Formulas.UnsupportedNestingGardeBexException nestingGardeBexException:
                        return BadRequest(
                            new ErrorResponse(
                                _localizerShared["UnsupportedNestingGardeBexException",
                                        Enum.GetName(nestingGardeBexException.ParentFunctionType),
                                        nestingGardeBexException.ChildrenFunctionType.Select(Enum.GetName).Aggregate((a, b) => $"{a}, {b}")]
                                    .ToString()
                            )
                        );
                    // The property pattern matches only when Action is Redirect; a
                    // TokenMissingException with any other action falls through to the default
                    // case.
                    case TokenMissingException { Action: ActionReceiveToken.Redirect }:
                        _logger.LogTrace("Redirect to get TGS for external service.");

                        // RedirectPreserveMethod answers 308, so the client repeats the POST with
                        // its body against the token endpoint, whose callbackLink points back here
                        // and whose memoryKey comes from the exception.
                        return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/export&memoryKey={((TokenMissingException)operation.Exception).MemoryKey}");
                    default:
                        // Any other exception answers 400 with its own unlocalized message and
                        // writes no audit record.
                        return BadRequest(new ErrorResponse(operation.Exception.Message));
                }

            // The audit names no item here, and the response is 400 with DashboardIsNotFound, not
            // 404.
            case StatusOperation.NotFound:
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.ExportData,
                    "dashboardItem",
                    null,
                    exportConfig.DashboardId,
                    "Failed",
                    $"Dashboard {dashboardId} is not found");
                return BadRequest(new ErrorResponse(_localizerShared["DashboardIsNotFound"].ToString()));
            // A denial reported as a status answers 403 with an ErrorResponse body, whereas a
            // denial raised inside the export uses ForbiddenResponse.
            case StatusOperation.AccessDenied:
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.ExportData,
                    "dashboardItem",
                    itemName,
                    dashboardId,
                    "Failed",
                    "AccessDenied");
                return new JsonResult(new
                    ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                {
                    StatusCode = 403
                };
            default:
                // A status value with no case here throws out of the action.
                throw new ArgumentOutOfRangeException();
        }
    }
    
    /// <summary>Starts PDF export process for the specified application asynchronously.</summary>
    /// <param name="applicationId">The unique identifier of the application to export.</param>
    /// <param name="width">Optional width for PDF export.</param>
    /// <param name="height">Optional height for PDF export.</param>
    /// <param name="orientation">Orientation of PDF export.</param>
    /// <param name="format">Pdf export format.</param>
    /// <returns>An IActionResult indicating the response of the export operation.</returns>
    [HttpPost("application/{applicationId}/start")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> StartExportApplicationPdf(Guid applicationId, [FromQuery] int? width,
        [FromQuery] int? height, [FromQuery] PdfOrientation? orientation, [FromQuery] PdfPaperFormat? format, CancellationToken cToken = default)
    {
        // Only the application endpoint checks that its resource exists before starting; a missing
        // application answers 404 and starts no export.
        var app = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);
        if (app is null)
        {
            return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], 404);
        }
        
        // The DTO carries the application's integer Id from the loaded entity, not the Guid taken
        // from the route.
        var dto = PrepareDto(app.Id, ResourceType.Application, orientation, format, width, height);
        // The exporter's result is passed directly to ResponseHelper.CreateResponse, together with
        // the localized SuccessStart text.
        var exported = await PdfToArchiveFileExporter.ExportResourceAsync(dto, cToken);

        return ResponseHelper.CreateResponse(exported, _localizer["SuccessStart"]);
    }

    
    /// <summary>Starts PDF export process for the specified dashboard asynchronously.</summary>
    /// <param name="dashboardId">The unique identifier of the dashboard to export.</param>
    /// <param name="width">Optional width for PDF export.</param>
    /// <param name="height">Optional height for PDF export.</param>
    /// <param name="orientation">Orientation of PDF export.</param>
    /// <param name="format">Pdf export format.</param>
    /// <returns>An IActionResult indicating the response of the export operation.</returns>
    [HttpPost("dashboard/{dashboardId}/start")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> StartExportDashboardPdf(int dashboardId, [FromQuery] int? width,
        [FromQuery] int? height, [FromQuery] PdfOrientation? orientation, [FromQuery] PdfPaperFormat? format, CancellationToken cToken = default)
    {
        // The dashboard id goes to the exporter unchecked; unlike the application endpoint,
        // nothing here confirms that the dashboard exists.
        var dto = PrepareDto(dashboardId, ResourceType.Dashboard, orientation, format, width, height);
        var exported = await PdfToArchiveFileExporter.ExportResourceAsync(dto, cToken);

        return ResponseHelper.CreateResponse(exported, _localizer["SuccessStart"]);
    }

    
    /// <summary>Starts PDF export process for the specified dashboard item asynchronously.</summary>
    /// <param name="itemId">The unique identifier of the dashboard item to export.</param>
    /// <param name="width">Optional width for PDF export.</param>
    /// <param name="height">Optional height for PDF export.</param>
    /// <param name="orientation">Orientation of PDF export.</param>
    /// <param name="format">Pdf export format.</param>
    /// <returns>An IActionResult indicating the response of the export operation.</returns>
    [HttpPost("item/{itemId}/start")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> StartExportDashboardItemPdf(int itemId, [FromQuery] int? width,
        [FromQuery] int? height, [FromQuery] PdfOrientation? orientation, [FromQuery] PdfPaperFormat? format, CancellationToken cToken = default)
    {
        // Same flow as the dashboard endpoint, tagged ResourceType.DashboardItem, with no
        // existence check on the item id.
        var dto = PrepareDto(itemId, ResourceType.DashboardItem, orientation, format, width, height);
        var exported = await PdfToArchiveFileExporter.ExportResourceAsync(dto, cToken);

        return ResponseHelper.CreateResponse(exported, _localizer["SuccessStart"]);
    }
    
    /// <summary>
    /// Evaluated on each access, so every start request calls the selection strategy's Get again
    /// for the Background exporter.
    /// </summary>
    private IPdfToArchiveFileExporter PdfToArchiveFileExporter =>
        _selectionStrategyPdfToArchiveFileExporter.Get(ProcessType.Background);


    /// <summary>
    /// Packs the route id, resource type, PDF options and the caller's request context into one
    /// DTO, so the background exporter can call back with the same scheme, host and token.
    /// </summary>
    private PdfToArchiveFileExportDto PrepareDto(int resourceId, ResourceType resourceType, PdfOrientation? orientation, PdfPaperFormat? format, 
        int? width = null, int? height = null)
    {
        // Split() with no arguments splits on whitespace, so "Bearer abc123" gives "abc123"; a
        // header with no second part throws IndexOutOfRangeException.
        string token = Request.Headers["Authorization"].ToString().Split()[1];
        // GetRequiredFeature throws when no IRequestCultureFeature is set, so this depends on
        // request localization running earlier in the pipeline.
        var requestCulture = HttpContext.Request.HttpContext.Features.GetRequiredFeature<IRequestCultureFeature>()
            .RequestCulture.Culture;
        
        // Request.Host.ToString() includes the port when one is present, for example
        // "localhost:5001".
        var requestContext = new ResponseContextDto(Request.Scheme, Request.Host.ToString(), token);
        // Missing orientation becomes Landscape, and a missing paper format becomes the enum's
        // zero value through default.
        var pdfOptions = new PdfExportOptionsDto(width, height, orientation ?? PdfOrientation.Landscape, 
            format ?? default, requestCulture);

        // Width and height stay null when not supplied, leaving their defaults to whoever consumes
        // PdfExportOptionsDto.
        return new PdfToArchiveFileExportDto(resourceId, resourceType, requestContext, pdfOptions);
    }
}
