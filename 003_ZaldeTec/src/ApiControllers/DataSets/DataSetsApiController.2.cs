/*
 * Answers the dashboard-item data load request by running a chain of checks and then building the
 * widget's graph result. The typed request is mapped onto the older config shape, and every later
 * step reads that mapped copy. The caller is identified either by a ticket or by a user token. The
 * user id found on the token path feeds the RLS/OMIT check and the data-set access check.
 * _applicationDataContainer is filled once per request and later supplies the fields and the data
 * source. Each failing step returns its own error response at once, and errors from the query
 * stage are mapped to status codes by HandleGetDataResultException.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Threading;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using System.Text.Json.Serialization;
using System.Text.Json;
using ZaldeTec.Database.Models.Graph;
using ZaldeTec.Database.Models;
using ZaldeTec.SerializationTypes.GraphResults;
using ClickHouse.Client;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using Microsoft.Extensions.Logging;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Core.SerializationTypes;
using System.Security.Claims;
using ZaldeTec.ViewModels.Dashboard;
using System.Linq.Expressions;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Middlewares;
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs.DataSetFields;

namespace ZaldeTec.ApiControllers.DataSets;

public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    /// <summary>
    /// Returns 200 with the BaseGraphResult, with Warnings attached only when validation or the
    /// restriction check produced any. Otherwise it returns 404 for a missing dashboard, 403 for a
    /// missing user or denied access, 402 for an unlicensed special graph, or the responses of the
    /// exception handlers. The steps run in a fixed order, and each one stops the request on
    /// failure, so the query is built only after every check has passed.
    /// </summary>
    [HttpPost("dashboard-item-data-load")]
    [TicketUser]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(BaseGraphResult), StatusCodes.Status200OK)]
    [TraceEventsCollecting]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDataConfigsQueryResultAsync([FromBody] DashboardItemInputViewModelTyped dashboardItemTyped, int authStep, CancellationToken cToken)
    {
        // Declared outside the mapping scope because every later step reads this old-shape copy
        // rather than dashboardItemTyped.
        DashboardItemInputViewModelOld dashboardItem;

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Data mapping"))
        {
            // Маппинг типизированных конфигов на старые
            dashboardItem = Mapper.Map<DashboardItemInputViewModelOld>(dashboardItemTyped);
            // The flat configs are cleaned against the typed config and its additional parts. When
            // TypedDataConfigAdditional is null, each of those five arguments is passed as null.
            dashboardItem.FlatDataConfigs = Mapper.Map<Dictionary<string, DataConfigItem>>(DashboardItemRepositoryService.ClearFlatDataConfig(dashboardItemTyped.FlatDataConfigs, dashboardItemTyped.TypedDataConfig,
                                                                                                                   dashboardItemTyped.TypedDataConfigAdditional?.ConditionalFormatViewModels,
                                                                                                                   dashboardItemTyped.TypedDataConfigAdditional?.ConditionalDisplayViewModel,
                                                                                                                   dashboardItemTyped.TypedDataConfigAdditional?.ReferenceLineViewModels,
                                                                                                                   dashboardItemTyped.TypedDataConfigAdditional?.TypedExtraHints,
                                                                                                                   dashboardItemTyped.TypedDataConfigAdditional?.AppliedDrill));   
        }

        // This stays empty on the ticket path and is passed as is to CheckIfCurrentUserCanUseDashboardAdditionalConfigsAsync.
        string userId = string.Empty;

        // ресурс дашборда, обязательный для получения флага IsAuthNeeded
        Database.Entities.SharedResource dashboardItemResource = null;

        // Declared here so the dashboard and the ticket result outlive the "Business checks" scope
        // and can be used by the access and query steps.
        Dashboard dashboard;
        IOperationResult<bool> isTicketUser;

        using(var bcLog = _traceEventsLogger.DeriveTraceEventsLogScope("Business checks"))
        {
            // Поиск дашборда по id
            dashboard = await Db.Dashboards.Include(d => d.Application).AsNoTracking().FirstOrDefaultAsync(d => d.Id == dashboardItem.DashboardId, cToken);

        
            // The dashboard is looked up before any access check, so an unknown id yields 404
            // without identifying the caller.
            if (dashboard == null)
                return ResponseHelper.ErrorResponse(LocalizerShared["DashboardIsNotFound"].ToString(), StatusCodes.Status404NotFound);

            // TryGetUserTicket reports whether a ticket is present and hands the ticket out. That
            // ticket is used only by the ticket branch further down.
            isTicketUser = OperationResult.Success(_ticketUserProvider.TryGetUserTicket(out var ticket));
            if (isTicketUser.Status == StatusOperation.Exception)
            {
                _logger.LogError(isTicketUser.Exception.Message);
            }
            else if (isTicketUser.Status == StatusOperation.Success)
            {
                // The shared resource is fetched only when a ticket is present. Its IsAuthNeeded
                // flag decides whether a ticket caller must still go through the token checks.
                dashboardItemResource = (await User.GetSharedResource(Request, Db, LocalizerShared, cToken)).Result;
            }
            
            bool appIsAccessible;
            bool dashIsAccessible;
            // The token path runs for callers without a ticket and for ticket callers whose
            // resource needs auth. Because || short-circuits, dashboardItemResource is read only
            // when a ticket was found.
            if (!isTicketUser.Result || dashboardItemResource.IsAuthNeeded)
            {
                string userToken = Request.Headers.GetUserToken();
                ClaimsPrincipal claims = _jwtSecurityTokenService.GetUserClaimsFromToken(userToken);
                // A Report claim marks a token whose user is found by name instead of from the
                // token itself.
                string reportValue = claims.Claims.FirstOrDefault(claim => claim.Type == "Report")?.Value;

                // bool.Parse accepts only "true" or "false", ignoring case, and throws on any
                // other value.
                if (reportValue != null && bool.Parse(reportValue))
                {
                    var userName = claims.Claims.FirstOrDefault(claim => claim.Type == ClaimsIdentity.DefaultNameClaimType)?.Value;

                    // The user id is looked up from the default name claim, and an empty result is
                    // answered with 403.
                    userId = await UsersService.GetUserIdByName(userName);

                    if (string.IsNullOrEmpty(userId))
                    {
                        return ResponseHelper.ErrorResponse(
                            LocalizerShared["UserIsNotFound"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }
                }
                else
                    userId = await UsersService.GetCurrentUserIdAsync(userToken);

                // Both the application check and the dashboard check must pass. They use
                // CancellationToken.None, so a cancelled request does not stop them.
                appIsAccessible = await AccessCheckerFacade.WithUser(userId)
                 .CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Read, CancellationToken.None);

                dashIsAccessible = await AccessCheckerFacade.WithUser(userId)
                 .CheckAsync<Dashboard, int>(dashboard.Id, AllowOperationType.Read, CancellationToken.None);


                if (!appIsAccessible || !dashIsAccessible)
                {
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                }
            }
            else
            {
                // Ticket callers are checked against the ticket itself. On this path userId stays
                // empty.
                appIsAccessible = await _ticketUserAccessChecker.CheckByTicketAsync<int>(ResourceType.Application, dashboard.ApplicationId, AllowOperationType.Read, ticket, cToken);
                dashIsAccessible = await _ticketUserAccessChecker.CheckByTicketAsync<int>(ResourceType.Dashboard, dashboard.Id
                    , AllowOperationType.Read, ticket, cToken);
                if (!appIsAccessible || !dashIsAccessible)
                {
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                }
            }

            // Проверка лицензий
            IGraph graphType = GraphRecordActivator.CreateIGraphInstanceFromGraphType(dashboardItem.GraphType);

            // Only graph types that implement ISpecialGraph are subject to the license check.
            bool isSpecialGraph = graphType is ISpecialGraph;

            if (isSpecialGraph)
            {
                bool isLicensed = await _licensesService.IsSpecialGraphsEnabledByLicense();

                if (isLicensed == false)
                {
                    // A schema for the same graph supplies its own license message. Without one, a
                    // fixed message is returned, and both cases answer 402.
                    GraphTypeSchema graphTypeSchema = _graphTypeSchemas.FirstOrDefault(g => g.Type.Graph == graphType.Graph);

                    if (graphTypeSchema != null)
                        return ResponseHelper.ErrorResponse(graphTypeSchema.LicenseMessage, StatusCodes.Status402PaymentRequired);

                    return ResponseHelper.ErrorResponse("Отсутствует лицензия на данный тип визуализации", StatusCodes.Status402PaymentRequired);
                }
            }
        }


        // This must run before _applicationDataContainer.DataSetFields and _applicationDataContainer.DataSource are read below, because both
        // come from the application loaded here.
        await _applicationDataContainer.InitializeAsync(dashboard.ApplicationId, cToken);

        // Collects non-fatal notes from validation and from the restriction check. They are
        // attached to the result only if at least one was added.
        List<string> warnings = new();

        using (var bcLog = _traceEventsLogger.DeriveTraceEventsLogScope("Validating and preparing input data"))
        {
            try
            {
                // ValidateAndPrepareInputDataAsync may change dashboardItem before the fields are
                // extracted from its configs.
                warnings.AddRange(await ValidateAndPrepareInputDataAsync(dashboardItem, dashboard));
            }
            catch (Exception ex)
            {
                // Any exception from validation is turned into a response here, so nothing after
                // this point runs.
                return HandleValidateAndPrepareInputDataException(ex);
            }
        }

        List<DataSetFieldDTO> fields;
        
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Extract fields from configs"))
        {
            // Field ids come from the data configs plus the conditional and additional configs.
            // Ids with no matching field in _applicationDataContainer.DataSetFields are left out
            // of fields.
            var fieldIds = dashboardItem.DataConfigs.
                GetAllFieldIds(dashboardItem.DataConfigAdditional.ConditionalDataConfigItem, dashboardItem.DataConfigAdditional);
                
            fields = _applicationDataContainer.DataSetFields
                .Where(w => fieldIds.Contains(w.Id)).ToList();
        }
        
        using (var bcLog = _traceEventsLogger.DeriveTraceEventsLogScope("Checking RLS/OMIT restrictions"))
        {
            // Gets the current userId, which is empty for ticket callers.
            var insertResult = await CheckIfCurrentUserCanUseDashboardAdditionalConfigsAsync(dashboardItem, fields, dashboard.Application, userId, cToken);
            // Exception becomes 422 when the cause is SpecifiedFieldsCouldNotBeConnected and 500
            // otherwise. AccessDenied becomes 403. Any status not listed here continues without
            // adding warnings.
            switch (insertResult.Status)
            {
                case StatusOperation.Exception:
                {
                    int errorCode = insertResult.Exception is SpecifiedFieldsCouldNotBeConnected ? 
                        StatusCodes.Status422UnprocessableEntity : StatusCodes.Status500InternalServerError;
                    return ResponseHelper.ErrorResponse(insertResult.Message, errorCode);
                }
                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
                case StatusOperation.Success:
                    warnings.AddRange(insertResult.Result);
                    break;
            }
        }
        using (var bcLog = _traceEventsLogger.DeriveTraceEventsLogScope("Checking access to data sets"))
        {
            // Uses the same condition as the identity checks, so ticket callers whose resource
            // needs no auth skip the data-set access check.
            if (!isTicketUser.Result || dashboardItemResource.IsAuthNeeded)
            {
                IActionResult datasetCheckResult = await CheckAccessToDataSetsAsync(userId, fields, cToken);
                if (datasetCheckResult != null)
                    return datasetCheckResult;
            }
        }

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Prepare Dashboard Item Result"))
        {
            try
            {
                // Calendar data sets used by the widget are refreshed before the
                // query is built, so the query reads current calendar rows.
                List<int> dataSetIdWithCalDate = fields.Where(f => f.EtlTableType == EtlTableType.Calendar)
                   .Select(f => f.DataSetId).Distinct().ToList();

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Refresh calendars"))
                {
                    // Receives the distinct ids of the calendar data sets. An empty list is passed
                    // through as is.
                    await _calendarDataSetsService.RefreshCalendarsAsync(dataSetIdWithCalDate, false, false, cToken);
                }

                // Builds the result from the validated configs, the application id and the data
                // source loaded by _applicationDataContainer.
                BaseGraphResult dashboardItemResult = await QueryDataService.PrepareDashboardItemResultAsync(
                    dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, dashboardItem.ViewOptions, dashboard.ApplicationId,
                    _applicationDataContainer.DataSource, dashboardItem.GraphType, dashboardItem.FlatDataConfigs, false, cToken);

                // Warnings is left untouched when nothing was collected.
                if (warnings.Any())
                {
                    dashboardItemResult.Warnings = warnings;
                }

                return Ok(dashboardItemResult);
            }
            catch (Exception ex)
            {
                return HandleGetDataResultException(ex);
            }
        }
    }
    /// <summary>
    /// Turns query-stage exceptions into responses. Every case except the default stores the
    /// exception on _traceEventsLogger, so the trace log records it.
    /// </summary>
    private IActionResult HandleGetDataResultException(Exception exception)
    {
        // The first matching case wins. A TokenMissingException whose Action is not Redirect does
        // not match the first case and ends in default.
        switch (exception)
        {
            // Обработка случая, когда сервис внешнего источника вернул 401 или 403 код ответа.
            // В этом случае бэк получает тикет для исходного пользователя и перенаправляет запрос
            // обратно на себя.
            case TokenMissingException tex when tex.Action is ActionReceiveToken.Redirect:
                // This case logs only at trace level and does not set
                // _traceEventsLogger.Exception.
                _logger.LogTrace($"Redirect to get TGS for external service.");

                // RedirectPreserveMethod keeps the POST method and its body, and the callback link
                // points back to this endpoint. The memoryKey from the exception is passed along
                // in the query string.
                return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dashboard-item-data-load&memoryKey=" + tex.MemoryKey);

            case FormulaMeasureException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "FormulaMeasureException");
                return ResponseHelper.ErrorResponse(
                    message: LocalizerShared["FormulaMeasureException", e.Formula, e.Measure].ToString(),
                    statusCode: StatusCodes.Status400BadRequest,
                    additionalInfo: null);
            // The message names the parent function type and lists the child types joined with ",
            // ". For example, two children X and Y produce "X, Y".
            case UnsupportedNestingGardeBexException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "UnsupportedNestingGardeBexException");
                return ResponseHelper.ErrorResponse(
                    message: LocalizerShared["UnsupportedNestingGardeBexException", Enum.GetName(e.ParentFunctionType),
                            e.ChildrenFunctionType.Select(Enum.GetName).Aggregate((a, b) => $"{a}, {b}")].ToString(),
                    statusCode: StatusCodes.Status400BadRequest,
                    additionalInfo: null);
            case QueryHandleException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "QueryHandlerError");
                // The message carries the request id so the failure can be matched to the logs,
                // and the failing query goes in additionalInfo.
                return ResponseHelper.ErrorResponse(
                    message: Localizer["QueryHandlerError", $"Request ID: {_requestId.Value}"].ToString(),
                    statusCode: StatusCodes.Status400BadRequest,
                    additionalInfo: e.Query);
            case QueryConstructionException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "QueryConstructionError");
                return ResponseHelper.ErrorResponse(
                    message: Localizer["QueryConstructionError", e.Message].ToString(),
                    statusCode: StatusCodes.Status400BadRequest,
                    additionalInfo: null);
            case FieldDoesntExistException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "FieldDoesntExistError");

                // Builds the 400 response with BadRequest directly instead of ResponseHelper.
                return BadRequest(new ErrorResponse(
                    Localizer["FieldDoesntExistException", e.Formula, e.FieldAlias].ToString()));
            case SpecifiedFieldsCouldNotBeConnected e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "SpecifiedFieldsCouldNotBeConnected");
                return ResponseHelper.ErrorResponse(LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString(),
                    StatusCodes.Status422UnprocessableEntity);
            case FormulaNotFoundDatasetException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "FormulaNotFoundDatasetException");
                return ResponseHelper.ErrorResponse(
                    LocalizerShared["DashboardItemDatasetNotInModel", e.EntitySource].ToString(),
                    StatusCodes.Status422UnprocessableEntity);
            case ClickHouseServerException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "ClickHouseServerException");

                // ClickHouse error code 241 is answered with 502 and the server's own message.
                // Every other code returns 500 with the request id and the query.
                return e.ErrorCode switch
                {
                    241 =>
                        ResponseHelper.ErrorResponse(
                            message: e.Message,
                            statusCode: StatusCodes.Status502BadGateway,
                            additionalInfo: null),
                    _ =>
                        ResponseHelper.ErrorResponse(
                            message: Localizer["QueryHandlerError", $"Request ID: {_requestId.Value}"].ToString(),
                            statusCode: StatusCodes.Status500InternalServerError,
                            additionalInfo: e.Query)
                };
            case HttpRequestException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "HttpRequestException");

                // The HTTP error message is returned to the client as is, with status 500.
                return ResponseHelper.ErrorResponse(
                    message: e.Message,
                    statusCode: StatusCodes.Status500InternalServerError,
                    additionalInfo: null);
            case DataSetIsNotLoadedException e:
                _traceEventsLogger.Exception = e;
                _logger.LogError(e, "DataSetIsNotLoadedException");
                return ResponseHelper.ErrorResponse(
                    message: e.Message,
                    statusCode: StatusCodes.Status500InternalServerError,
                    additionalInfo: null);
            default:
                // Unmatched exceptions answer 400 with their raw message and are not stored on
                // _traceEventsLogger.
                _logger.LogError(exception, "Необработанное исключение при выполнении dashboard-item-data-load");
                return ResponseHelper.ErrorResponse(message: exception.Message, statusCode: StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Returns null when the user may read every non-calendar data set behind the fields. Otherwise
    /// it returns the error response, which the caller sends back unchanged.
    /// </summary>
    private async Task<IActionResult> CheckAccessToDataSetsAsync(string userId, List<DataSetFieldDTO> fields, CancellationToken cToken = default)
    {
        // An empty userId answers 404 here, before any data set is looked at.
        if (string.IsNullOrEmpty(userId))
            return ResponseHelper.ErrorResponse(LocalizerShared["UserIsNotFound"].ToString(), StatusCodes.Status404NotFound);

        // Calendar data sets are left out of the access check. They are the same data sets whose
        // calendars are refreshed before the query runs.
        List<int> dataSetIds = fields.Where(f => f.EtlTableType != EtlTableType.Calendar).Select(f => f.DataSetId).Distinct().ToList();

        // When every field is a calendar field, or there are no fields at all, no check runs and
        // null is returned.
        if (dataSetIds.Count > 0)
        {            
            // Recursion is checked only when the setting is on and the first stored data set whose
            // id is in the list is direct. FirstAsync throws when none of the ids exists in
            // Db.DataSets.
            bool calcRecursive = _accessSettings.CheckRecursiveDatasetAccess && (await Db.DataSets.FirstAsync(set => dataSetIds.Contains(set.Id), cToken)).IsDirect;
            ResourceAccessibilityCheckResult result = await DataSetsService.CheckDataSetAccessibilityAsync(dataSetIds,
                AllowOperationType.Read, userId, calcRecursive, cToken);

            // The checker's own message is returned with 403.
            if (!result.Accessible)
                return ResponseHelper.ErrorResponse(result.Message, StatusCodes.Status403Forbidden);
        }

        // null tells the caller that access was granted.
        return null;
    }
}
