/*
 * Exposes HTTP endpoints that turn dashboards, dashboard items and applications into downloadable
 * files, and maps each service outcome to an HTTP status and, on most paths, an audit record. The
 * POST root endpoint converts the incoming export config into the older model and lets the data
 * export service build the file. It then translates each recognised exception type into a 400,
 * 403, 422 or a redirect. The three GET endpoints render a PDF within the request through the PDF
 * service and turn render or browser failures into 503 or 504. The three start endpoints instead
 * build a DTO for the exporter chosen for background tasks and reply with a start message rather
 * than a file. The PDF paths all pack the request scheme, host and the credential taken from the
 * Authorization header into a response context, together with the request culture.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.QueryLogs;
using AutoMapper;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Resources;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Services;
using ZaldeTec.ExportPDF.Options;
using ZaldeTec.Infrastructure.Helpers;
using System.Globalization;
using System.Net.Mime;
using ZaldeTec.Core.Responses;
using FormulaNotFoundException = ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions.FormulaNotFoundException;
using IExportContent = ZaldeTec.Core.Interfaces.FileContents.IExportContent;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.SelectionStrategies;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action requires a Bearer-authenticated caller and sits under the api/v0/export prefix.
/// JSON is the declared request and response type, but successful exports return file bodies with
/// the content type supplied by the service.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[ApiController]
[Route("api/v0/export")]
[Consumes(MediaTypeNames.Application.Json)]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Export API")]
public sealed class ExportApiController : ControllerBase
{
    /// <summary>
    /// Typed on the older config model, which is why ExportData maps the request body before
    /// calling it.
    /// </summary>
    private readonly IExportDataService<ExportDataConfigViewModelOld> _exportDataService;
    /// <summary>
    /// Renders PDFs for items, dashboards and applications within the current request; the GET
    /// actions call it with ProcessType.RequestHandle.
    /// </summary>
    private readonly IExportPdfService _exportPdfService;
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<ExportApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    /// <summary>
    /// Receives the success and failure records. Each record carries an entity kind
    /// ("dashboardItem", "dashboard" or "application"), a name, an id, an outcome and a detail
    /// text.
    /// </summary>
    private readonly AuditService _auditService;
    /// <summary>
    /// Shared per-request trace logger; ExportData copies a failed operation's exception onto it.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    /// <summary>
    /// Returns an exporter for a given ProcessType. The start endpoints only ever ask it for
    /// ProcessType.BackgroundTask.
    /// </summary>
    private readonly ISelectionStrategy<IPdfToArchiveFileExporter, ProcessType> _selectionStrategyPdfToArchiveFileExporter;
    /// <summary>
    /// Used only by StartExportApplicationPdf to check that the application exists before queuing
    /// work.
    /// </summary>
    private readonly IApplicationRepository _appRepo;
    private readonly ILogger<ExportApiController> _logger;
    
    /// <summary>
    /// Receives all collaborators through dependency injection and only stores them; no work
    /// happens at construction.
    /// </summary>
    public ExportApiController(IExportDataService<ExportDataConfigViewModelOld> exportDataService,
        IExportPdfService exportPdfService,
        IMapper mapper,
        IStringLocalizer<ExportApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        AuditService auditService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        ISelectionStrategy<IPdfToArchiveFileExporter, ProcessType> selectionStrategyPdfToArchiveFileExporter, IApplicationRepository appRepo, ILogger<ExportApiController> logger)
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

    /// <summary>
    /// Builds a data export described by the JSON body and returns the file, or an error response
    /// chosen by the operation status and, for exceptions, by the exception's concrete type. It has
    /// no try/catch, so anything thrown here or by the service reaches the ASP.NET pipeline
    /// unhandled.
    /// </summary>
    [HttpPost]
    [TraceEventsCollecting]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.ExportData, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> ExportData([FromBody] ExportDataConfigViewModelNew exportConfigNew, CancellationToken ctx)
    {
        // The service only accepts the older config model, so the new request shape is translated
        // by AutoMapper first. Every later read of dashboard id, title and file type goes through
        // this mapped copy.
        ExportDataConfigViewModelOld exportConfig = _mapper.Map<ExportDataConfigViewModelOld>(exportConfigNew);

        // Captured before the service call so the failure audit records can cite the requested
        // dashboard even when no result exists.
        var dashboardId = exportConfig.DashboardId;
        // Replace strips every occurrence of the marker, not just a leading one, so
        // "ZALDETEC_Sales" gives "Sales". This name is used only in failure audit records; success
        // records take the name from the result.
        var itemName = exportConfig.FileOptions.Title.Replace("ZALDETEC_", "");
        // Gives the enum member name of the requested file type for the success audit text. A
        // value that matches no member yields null, and the detail then reads just "Format: ".
        var format = Enum.GetName(typeof(ExportFormat), exportConfig.FileOptions.FileType);

        // All outcomes, including exceptions raised during export, come back inside the
        // operation's Status and Exception, which the switch below inspects.
        var operation = await _exportDataService.ExportDataAsync(exportConfig, ctx);

        // Hands the exception to the trace logger once, before the branching. This way every
        // exception branch reports it, including the ones that write no audit record.
        if (operation.Status == Core.Operations.StatusOperation.Exception)
        {
            _traceEventsLogger.Exception = operation.Exception;
        }

        switch (operation.Status)
        {
            // On success, the name and id for the audit record come from the produced result
            // rather than from the request title.
            case Core.Operations.StatusOperation.Success:

                await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    operation.Result.Info.Name, operation.Result.Info.Id, "Success", "Format: " + format);

                // Streams the generated bytes with the content type chosen by the service.
                return File(operation.Result.FileContent.Content, operation.Result.FileContent.ContentType);

            // The type checks below run in order, and the first match decides the response. Each
            // branch returns, so a later check never sees an exception already handled.
            case Core.Operations.StatusOperation.Exception:

                var exception = operation.Exception;

                // Dataset access denial gives 403, and the audit detail names the dataset that
                // blocked the export. The body is an anonymous {error} object, not the
                // ErrorResponse shape used by the AccessDenied status case further down.
                if(exception is ExportPDF.Exceptions.AccessDeniedWithExportException accessDeniedWithExportException)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", $"Access denied for DataSet: {accessDeniedWithExportException.Name} (ID: {accessDeniedWithExportException.Id})");

                    return new JsonResult(new
                    {
                        error = _localizerShared["AccessDenied"].ToString()
                    })
                    {
                        StatusCode = 403
                    };
                }

                // A missing formula gives 400 with a localized message. The formula name is used
                // both as the message argument and in the audit detail.
                if (exception is FormulaNotFoundException formulaNotFoundException)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", "Formula " + formulaNotFoundException.FormulaName + " Not Found");

                    return BadRequest(new ErrorResponse(
                        _localizer["FormulaNotFound", formulaNotFoundException.FormulaName].ToString()));
                }

                // A formula cycle gives 400. The same formula name is passed for both format
                // arguments of the shared resource string.
                if (exception is ZaldeTec.Exceptions.Concrete.FormulaCycleReferenceDetectException formulaCycleReference)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", "Formula " + formulaCycleReference.Formula + " have cycle reference");

                    return BadRequest(new ErrorResponse(
                        _localizerShared["FormulaHaveCycleReference", formulaCycleReference.Formula, formulaCycleReference.Formula].ToString()));
                }

                // A missing field gives 400. The response text is built directly from the field
                // name instead of going through the localizer.
                if (exception is ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions.FieldNotFoundException fieldNotFoundException)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", "Field " + fieldNotFoundException.NotFoundField + " is not found");
                    return BadRequest(new ErrorResponse(
                        "Field " + fieldNotFoundException.NotFoundField + " not found"));
                }

                // Fields that cannot be joined give 422 rather than 400. The request is
                // well-formed, but its field combination cannot be satisfied.
                if (exception is ZaldeTec.Exceptions.Concrete.Export.SpecifiedFieldsCouldNotBeConnectedException specifiedFieldsCouldNotBeConnectedException)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", "Specified fields could not be connected");
                    return new JsonResult(new ErrorResponse(
                        _localizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString()))
                    {
                        StatusCode = 422
                    };
                }

                // Duplicate aliases give 400 with a shared localized message, and an audit record
                // is written.
                if (exception is ZaldeTec.Exceptions.Concrete.Export.AllAliasesShouldBeUniqueException allAliasesShouldBeUniqueException)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", "All aliases should be unique");
                    return BadRequest(new ErrorResponse(
                        _localizerShared["AllAliasesShouldBeUnique"].ToString()));
                }

                // From this branch on, the handled exceptions return 400 without writing any audit
                // record.
                if(exception is ZaldeTec.Exceptions.Concrete.FormulaMeasureException formulaMeasureException)
                {
                    return BadRequest(new ErrorResponse(
                        _localizerShared["FormulaMeasureException", formulaMeasureException.Measure].ToString()));
                }

                // The failing query text is returned in the ErrorResponse extra data under the
                // "query_string" key, next to the localized message.
                if (exception is Exceptions.Concrete.QueryHandleException queryHandle)
                {
                    return BadRequest(new ErrorResponse(
                        _localizer["QueryHandlerError", queryHandle.Message].ToString(),
                        new() { { "query_string", queryHandle.Query } }));
                }

                // Formats the parent function name and a comma-joined list of the child function
                // names. For example, children Sum and Avg become "Sum, Avg".
                if (exception is Exceptions.Concrete.Formulas.UnsupportedNestingGardeBexException unsupportedNesting)
                {
                    return BadRequest(new ErrorResponse(
                        _localizerShared["UnsupportedNestingGardeBexException",
                          Enum.GetName(unsupportedNesting.ParentFunctionType),
                          unsupportedNesting.ChildrenFunctionType.Select(Enum.GetName).Aggregate((a, b) => a + ", " + b)].ToString()));
                }

                // A missing token is handled in one of two ways, chosen by the exception's Action
                // value: redirect, or a plain 400 with the exception message.
                if(exception is Exceptions.Concrete.TokenMissingException exceptionToken)
                {
                    if(exceptionToken.Action == ActionReceiveToken.Redirect)
                    {
                        _logger.LogTrace("Redirect to get TGS for external service.");
                        // RedirectPreserveMethod answers with a method-preserving redirect, so the
                        // client repeats the POST against the token endpoint. The callbackLink
                        // points back here, and memoryKey lets that endpoint find the stored
                        // state.
                        return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/export&memoryKey={exceptionToken.MemoryKey}");
                    }
                    return BadRequest(new ErrorResponse(exception.Message));
                }

                // Any exception type not matched above becomes a 400 carrying its raw message,
                // with no audit record.
                return BadRequest(new ErrorResponse(operation.Exception.Message));


            // The audit record has no name and uses the requested dashboard id; the response is
            // 400, not 404.
            case Core.Operations.StatusOperation.DashboardIsNotFound:

                await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem", null, exportConfig.DashboardId, "Failed", $"Dashboard {dashboardId} is not found");

                return BadRequest(new ErrorResponse(
                    _localizerShared["DashboardIsNotFound"].ToString()));

            // Access denial reported through the status, rather than through an exception, gives
            // 403 with an ErrorResponse body.
            case Core.Operations.StatusOperation.AccessDenied:

                await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                    itemName, dashboardId, "Failed", "AccessDenied");

                return new JsonResult(new ErrorResponse(
                    _localizerShared["AccessDenied"].ToString()))
                {
                    StatusCode = 403
                };

            // Any status not listed here throws out of the action; this method does not catch it.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Renders one dashboard item to PDF within the request and returns the file. All failures,
    /// including the ArgumentOutOfRangeException from the default case, end in a JSON error body.
    /// </summary>
    [HttpGet("item/{itemId}")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> ExportDashboardItemPdf(int itemId,
        [FromQuery] int? width,
        [FromQuery] int? height,
        [FromQuery] string? orientation,
        CancellationToken cToken)
    {
        // The catch below turns any exception thrown here into 503 with the exception message.
        // That covers header parsing, a missing culture feature, the service call and audit
        // writes.
        try
        {
            // Takes the second space-separated token of the Authorization header, the credential
            // after the scheme; "Bearer abc" gives "abc". A header without a space throws here,
            // and the catch reports it as 503.
            var intParametrs = Request.Headers.Authorization.ToString().Split(' ')[1];
            // GetRequiredFeature throws when no request culture feature is present, for example
            // when request localization middleware did not run.
            var culture = Request.HttpContext.Features.GetRequiredFeature<IRequestCultureFeature>().RequestCulture.Culture;

            // Custom page options are used only when both width and height are present. The size
            // tuple is passed height first: width=800, height=600 becomes (600, 800). If either
            // value is missing, A4 options are used with the same culture and orientation.
            var operationResult = await _exportPdfService.ExportDashboardItemPdf(itemId,
                new ResponseContextDto(Request.Scheme, Request.Host.ToString(), intParametrs), (width, height) switch
                {
                    ({ } w, { } h) => new CustomGenerateOptions((h, w), orientation.FromString(),
                        culture), _ => new A4GenerateOptions
                    {
                        CultureInfo = culture,
                        Orientation = orientation.FromString(),
                    }
                }, ProcessType.RequestHandle, cToken);
            
            // Maps the service outcome to a response. Only success and some failures write audit
            // records.
            switch (operationResult.Status)
            {
                // Success audits use the rendered item's own name and id and record the format as
                // Pdf.
                case Core.Operations.StatusOperation.Success:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                        operationResult.Result.Info.Name, operationResult.Result.Info.Id, "Success", "Format: Pdf");
                    return File(operationResult.Result.FileContent.Content, operationResult.Result.FileContent.ContentType);
                // The nested switch picks the response by the exception's runtime type, and the
                // first matching case wins.
                case Core.Operations.StatusOperation.Exception:
                {
                    switch (operationResult.Exception)
                    {
                        // The exception itself carries the name and id of the blocked resource, so
                        // the audit record uses them.
                        case ExportPDF.Exceptions.AccessDeniedWithExportException exception:
                            await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                                exception.Name, exception.Id, "Failed", "AccessDenied");
                            return new JsonResult(new
                            {
                                error = _localizerShared["AccessDenied"].ToString()
                            })
                            {
                                StatusCode = 403
                            };
                        // A script evaluation failure inside the headless browser page is reported
                        // as 504 with the localized render timeout message and no audit record.
                        case PuppeteerSharp.EvaluationFailedException:
                            return new JsonResult(new
                            {
                                error = _localizer["DataRenderTimeout"].ToString()
                            })
                            {
                                StatusCode = 504
                            };
                        // A closed browser gives 503 without an audit record.
                        case ExportPDF.Exceptions.BrowserIsClosedException:
                            return new JsonResult(new
                            {
                                error = _localizer["BrowserIsClosed"].ToString()
                            })
                            {
                                StatusCode = 503
                            };
                        // Unlike the closed-browser case, a missing browser installation is
                        // audited, using the name and id carried by the exception.
                        case ExportPDF.Exceptions.BrowserNotInstalledWithInfoException bsie:
                            await _auditService
                                .AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem",
                                    bsie.Name, bsie.Id, "Failed", "Browser is not installed");
                            return new JsonResult(new
                            {
                                error = _localizer["BrowserIsNotInstalled"].ToString()
                            })
                            {
                                StatusCode = 503
                            };
                        // Any other exception gives 503. The body here is the bare message
                        // serialized as a JSON string, not an {error} object.
                        default:
                            return new JsonResult(operationResult.Exception.Message)
                            {
                                StatusCode = 503
                            };
                    }

                }
                // The audit record uses id 0 because no item was found, and the requested id
                // appears only in the detail text.
                case Core.Operations.StatusOperation.DashboardIsNotFound:

                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboardItem", null, 0, "Failed", $"Item {itemId} is not found");
                    
                    return new JsonResult(new
                    {
                        error = _localizer["ItemIsNotFound"].ToString()
                    })
                    {
                        StatusCode = 404
                    };
                // This throw is inside the try, so the catch turns it into a 503 response.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception e)
        {
            return new JsonResult(new
            {
                error = e.Message
            })
            {
                StatusCode = 503
            };
        }
    }

    /// <summary>
    /// Same flow as the item export, but for a whole dashboard. Audit records use the "dashboard"
    /// kind, and not-found is audited with the requested id.
    /// </summary>
    [HttpGet("dashboard/{dashboardId}")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> ExportDashboardPdf(int dashboardId,
        [FromQuery] int? width,
        [FromQuery] int? height,
        [FromQuery] string? orientation,
        CancellationToken cToken)
    {
        try
        {
            // Same credential extraction as in the item export: the token after the first space,
            // and a header without a space ends in the catch's 503.
            var intParametrs = Request.Headers.Authorization.ToString().Split(' ')[1];
            var culture = Request.HttpContext.Features.GetRequiredFeature<IRequestCultureFeature>().RequestCulture.Culture;

            // Chooses page options as in the item export: custom with (height, width) only when
            // both query values are given, otherwise A4.
            var operationResult = await _exportPdfService.ExportDashboardPdf(dashboardId,
                new ResponseContextDto(Request.Scheme, Request.Host.ToString(), intParametrs), (width, height) switch
                {
                    ({ } w, { } h) => new CustomGenerateOptions((h, w), orientation.FromString(),
                        culture), _ => new A4GenerateOptions
                    {
                        CultureInfo = culture,
                        Orientation = orientation.FromString(),
                    }
                }, ProcessType.RequestHandle, cToken);
            
            // Status mapping mirrors the item export; only the audit kind and the not-found
            // handling differ.
            switch (operationResult.Status)
            {
                case Core.Operations.StatusOperation.Success:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboard",
                        operationResult.Result.Info.Name, operationResult.Result.Info.Id, "Success", "Format: Pdf");
                    return File(operationResult.Result.FileContent.Content, operationResult.Result.FileContent.ContentType);
                case Core.Operations.StatusOperation.Exception:
                {
                    switch (operationResult.Exception)
                    {
                        // Dataset or resource access denial gives 403 and is audited with the
                        // details from the exception.
                        case ExportPDF.Exceptions.AccessDeniedWithExportException exception:
                            await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboard",
                                exception.Name, exception.Id, "Failed", "AccessDenied");
                            return new JsonResult(new
                            {
                                error = _localizerShared["AccessDenied"].ToString()
                            })
                            {
                                StatusCode = 403
                            };
                        // Reported as 504 without an audit record.
                        case PuppeteerSharp.EvaluationFailedException:
                            return new JsonResult(new
                            {
                                error = _localizer["DataRenderTimeout"].ToString()
                            })
                            {
                                StatusCode = 504
                            };
                        // Reported as 503 without an audit record.
                        case ExportPDF.Exceptions.BrowserIsClosedException:
                            return new JsonResult(new
                            {
                                error = _localizer["BrowserIsClosed"].ToString()
                            })
                            {
                                StatusCode = 503
                            };
                        // Audited under the "dashboard" kind before answering 503.
                        case ExportPDF.Exceptions.BrowserNotInstalledWithInfoException bsie:
                            await _auditService
                                .AddEventAuditRecordAsync(LoggableAction.Export, "dashboard",
                                    bsie.Name, bsie.Id, "Failed", "Browser is not installed");
                            return new JsonResult(new
                            {
                                error = _localizer["BrowserIsNotInstalled"].ToString()
                            })
                            {
                                StatusCode = 503
                            };
                        // Falls back to 503 with the bare message string as the JSON body.
                        default:
                            return new JsonResult(operationResult.Exception.Message)
                            {
                                StatusCode = 503
                            };
                    }
                }
                // Unlike the item export, the audit record carries the requested dashboard id, and
                // the body uses the shared DashboardIsNotFound text.
                case Core.Operations.StatusOperation.DashboardIsNotFound:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "dashboard", null, dashboardId, "Failed", "Dashboard is not found");
                    return new JsonResult(new
                    {
                        error = _localizerShared["DashboardIsNotFound"].ToString()
                    })
                    {
                        StatusCode = 404
                    };
                // This throw is caught below and becomes a 503 response.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception e)
        {
            return new JsonResult(new
            {
                error = e.Message
            })
            {
                StatusCode = 503
            };
        }
    }
    
    /// <summary>
    /// Renders a whole application to PDF within the request. Unlike the other exports, it declares
    /// only the Application access requirement and takes the id as a Guid.
    /// </summary>
    [HttpGet("application/{applicationId}")]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> ExportApplicationPdf(Guid applicationId,
        [FromQuery] int? width,
        [FromQuery] int? height,
        [FromQuery] string? orientation,
        CancellationToken cToken)
    {
        try
        {
            // Takes the credential after the first space of the Authorization header. A header
            // without a space throws, and the catch answers 503.
            var intParametrs = Request.Headers.Authorization.ToString().Split(' ')[1];
            var culture = Request.HttpContext.Features.GetRequiredFeature<IRequestCultureFeature>().RequestCulture.Culture;

            // Page options follow the same rule as the other GET exports: custom when both
            // dimensions are given, otherwise A4.
            var operationResult = await _exportPdfService.ExportApplicationPdf(applicationId,
                new ResponseContextDto(Request.Scheme, Request.Host.ToString(), intParametrs), (width, height) switch
                {
                    ({ } w, { } h) => new CustomGenerateOptions((h, w), orientation.FromString(),
                        culture), _ => new A4GenerateOptions
                    {
                        CultureInfo = culture,
                        Orientation = orientation.FromString(),
                    }
                }, ProcessType.RequestHandle, cToken);
            
            switch (operationResult.Status)
            {
                // Success is audited under the "application" kind with the result's name and id.
                case Core.Operations.StatusOperation.Success:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "application",
                        operationResult.Result.Info.Name, operationResult.Result.Info.Id, "Success", "Format: Pdf");
                    return File(operationResult.Result.FileContent.Content, operationResult.Result.FileContent.ContentType);
                case Core.Operations.StatusOperation.Exception:
                {
                    switch (operationResult.Exception)
                    {
                        // Audited with the exception's name and id, then answered with 403.
                        case ExportPDF.Exceptions.AccessDeniedWithExportException exception:
                            await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "application",
                                exception.Name, exception.Id, "Failed", "AccessDenied");
                            return new JsonResult(new
                            {
                                error = _localizerShared["AccessDenied"].ToString()
                            })
                            {
                                StatusCode = 403
                            };
                        // Browser script evaluation failure, answered with 504 and no audit
                        // record.
                        case PuppeteerSharp.EvaluationFailedException:
                            return new JsonResult(new
                            {
                                error = _localizer["DataRenderTimeout"].ToString()
                            })
                            {
                                StatusCode = 504
                            };
                        // Answered with 503 and no audit record.
                        case ExportPDF.Exceptions.BrowserIsClosedException:
                            return new JsonResult(new
                            {
                                error = _localizer["BrowserIsClosed"].ToString()
                            })
                            {
                                StatusCode = 503
                            };
                        // Audited under the "application" kind, then answered with 503.
                        case ExportPDF.Exceptions.BrowserNotInstalledWithInfoException bsie:
                            await _auditService
                                .AddEventAuditRecordAsync(LoggableAction.Export, "application",
                                    bsie.Name, bsie.Id, "Failed", "Browser is not installed");
                            return new JsonResult(new
                            {
                                error = _localizer["BrowserIsNotInstalled"].ToString()
                            })
                            {
                                StatusCode = 503
                            };
                        // Any other exception gives 503 with the bare message as the body.
                        default:
                            return new JsonResult(operationResult.Exception.Message)
                            {
                                StatusCode = 503
                            };
                    }
                }
                // The service reports a missing application through the DashboardIsNotFound
                // status. This case audits the Guid and answers 404 with the application-specific
                // message.
                case Core.Operations.StatusOperation.DashboardIsNotFound:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Export, "application", null, applicationId, "Failed", "Application is not found");
                    return new JsonResult(new
                    {
                        error = _localizerShared["ApplicationIsNotFound"].ToString()
                    })
                    {
                        StatusCode = 404
                    };
                // This throw is caught below and becomes a 503 response.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception e)
        {
            return new JsonResult(new
            {
                error = e.Message
            })
            {
                StatusCode = 503
            };
        }
    }

    /// <summary>
    /// Queues a background PDF export of an application and answers with a start message rather
    /// than the file.
    /// </summary>
    [HttpPost("application/{applicationId}/start")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> StartExportApplicationPdf(Guid applicationId,
        [FromQuery] int? width,
        [FromQuery] int? height,
        [FromQuery] string? orientation,
        CancellationToken cToken = default)
    {
        // The application is looked up first so that an unknown id gets a 404 before any export
        // work is queued. The dashboard and item start endpoints do no such check.
        Application? application = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);

        if (application is null)
        {
            return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], 404);
        }

        // Passes the loaded application's Id rather than the route Guid, because PrepareDto takes
        // an int resource id.
        PdfToArchiveFileExportDto dto = PrepareDto(application.Id, ResourceType.Application, orientation, width, height);
        
        // The exporter comes from the background-task strategy; its operation result is turned
        // into the HTTP response by ResponseHelper.
        IOperationResult<IExportContent> operationResult = await PdfToArchiveFileExporter.ExportResourceAsync(dto, cToken);
        
        return ResponseHelper.CreateResponse(operationResult, _localizer["SuccessStart"]);
    }
    
    /// <summary>
    /// Queues a background PDF export of a dashboard. The id goes straight into the DTO without any
    /// existence check here.
    /// </summary>
    [HttpPost("dashboard/{dashboardId}/start")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> StartExportDashboardPdf(int dashboardId,
        [FromQuery] int? width,
        [FromQuery] int? height,
        [FromQuery] string? orientation,
        CancellationToken cToken = default)
    {
        // Width, height and orientation are passed through unchanged; no choice between custom and
        // A4 options is made in this action.
        PdfToArchiveFileExportDto dto = PrepareDto(dashboardId, ResourceType.Dashboard, orientation, width, height);
        
        IOperationResult<IExportContent> operationResult = await PdfToArchiveFileExporter.ExportResourceAsync(dto, cToken);
        
        return ResponseHelper.CreateResponse(operationResult, _localizer["SuccessStart"]);
    }
    
    /// <summary>
    /// Queues a background PDF export of a single dashboard item, following the same path as the
    /// dashboard start endpoint.
    /// </summary>
    [HttpPost("item/{itemId}/start")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read, AllowOperationType.ExportData)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> StartExportDashboardItemPdf(int itemId,
        [FromQuery] int? width,
        [FromQuery] int? height,
        [FromQuery] string? orientation,
        CancellationToken cToken = default)
    {
        // Tags the DTO with ResourceType.DashboardItem so the exporter knows which kind of
        // resource the id refers to.
        PdfToArchiveFileExportDto dto = PrepareDto(itemId, ResourceType.DashboardItem, orientation, width, height);
        
        IOperationResult<IExportContent> operationResult = await PdfToArchiveFileExporter.ExportResourceAsync(dto, cToken);
        
        return ResponseHelper.CreateResponse(operationResult, _localizer["SuccessStart"]);
    }

    /// <summary>
    /// Resolved anew on each access through the selection strategy, always for
    /// ProcessType.BackgroundTask. The GET actions use ProcessType.RequestHandle through the PDF
    /// service instead.
    /// </summary>
    private IPdfToArchiveFileExporter PdfToArchiveFileExporter =>
        _selectionStrategyPdfToArchiveFileExporter.Get(ProcessType.BackgroundTask);

    /// <summary>
    /// Collects everything a background export needs from the current request, so it must be called
    /// while the request is active. Unlike the GET actions, it keeps width and height as nullable
    /// values inside PdfExportOptionsDto. It has no try/catch, so a malformed header or a missing
    /// culture feature throws out of the calling action.
    /// </summary>
    private PdfToArchiveFileExportDto PrepareDto(int resourceId, ResourceType resourceType, string? orientation, int? width = null, int? height = null)
    {
        // Split() with no arguments splits on any whitespace, and index 1 is the credential after
        // the scheme; "Bearer abc" gives "abc". A header with only one token throws here.
        string intParameters = Request.Headers.Authorization.ToString().Split()[1];
        // Uses the culture resolved for this request, so the queued export renders with the
        // caller's locale.
        CultureInfo culture = Request.HttpContext.Features.GetRequiredFeature<IRequestCultureFeature>().RequestCulture.Culture;

        // Bundles the id, its resource type, the scheme, host and credential, and the page options
        // into one DTO for the exporter.
        return new PdfToArchiveFileExportDto(
            resourceId,
            resourceType,
            new ResponseContextDto(Request.Scheme, Request.Host.ToString(), intParameters),
            new PdfExportOptionsDto(width, height, orientation.FromString(), culture)
        );
    }
}
