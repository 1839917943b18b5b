/*
 * Computes the data behind one dashboard visualization and lists a data source's tables, over a
 * bearer-authenticated JSON API. The main action loads the dashboard and authorizes the caller by
 * user token or by ticket. It then checks the license for special graph types and prepares the
 * item's data configs (RLS filters, formulas, filters) through the data config service. After that
 * it checks column and data set access, resolves the data source and runs the query through the
 * data sets service. The application data container is initialized for the dashboard's application
 * before its Fields are read. Failures at each stage become localized error responses with
 * specific status codes, and a missing external token becomes a method-preserving redirect.
 */
using ClickHouse.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.ViewModels.DataSets;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Exceptions.Concrete.Rls;
using ZaldeTec.Formulas.Exceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Graph;
using ZaldeTec.Models.ViewModels.SharedResource;
using ZaldeTec.Requests;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.UserAuth;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net;
using ZaldeTec.Core.Invalidatable.InvalidationInfo;
using ZaldeTec.Core.Invalidatable.InvalidationInfos;
using ZaldeTec.Core.Plugins.FormatOutput.RequestInfos;
using ZaldeTec.Infrastructure.Constants;
using ZaldeTec.Infrastructure.JavaScriptEngine;
using ZaldeTec.Infrastructure.Plugins;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Net.Http;
using ZaldeTec.Core.Formula.Metadata;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Plugins.FormatOutput;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Контроллер для получения информации о структуре наборов данных
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Tags("DataSets API")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ApiController]
    public sealed class DataSetsApiController : ControllerBase
    {
        #region fields

        /// <summary>
        /// Queried with AsNoTracking for dashboards and data sets; the shown code only reads
        /// entities and never saves them.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataSetsService _dataSetsService;
        private readonly IUsersService _usersService;
        private readonly IStringLocalizer<DataSetsApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IRestrictionsService _restrictionsService;
        private readonly ILogger<DataSetsApiController> _logger;
        private readonly IDataConfigService _dataConfigService;
        private readonly IWarningsCollectingService _warningsCollectingService;

        /// <summary>
        /// Answers per-user access questions for applications, dashboards and data sets, given
        /// either a user id or the ClaimsPrincipal.
        /// </summary>
        private readonly ResourceServiceProxy _resourceService;

        /// <summary>
        /// Searched by graph kind to find the license message returned when a special graph type is
        /// not licensed.
        /// </summary>
        private readonly List<GraphTypeSchema> _graphTypeSchemas;
        private readonly ILicensesService _licensesService;
        private readonly IRequestId _requestId;
        /// <summary>
        /// Opens named trace scopes and receives any exception caught while preparing the result,
        /// so the exception is recorded with the trace.
        /// </summary>
        private readonly ITraceEventsLogger<Core.QueryLogs.TraceEventsLog> _traceEventsLogger;
        private readonly IJwtSecurityTokenService _jwtSecurityTokenService;
        /// <summary>
        /// Checks read rights on resources against a ticket instead of a user id.
        /// </summary>
        private readonly ITicketUserAccessChecker _ticketUserAccessChecker;
        /// <summary>
        /// Supplies the caller's ticket; its operation status decides whether the ticket path or
        /// the token path applies.
        /// </summary>
        private readonly ITicketUserProvider _ticketUserProvider;
        /// <summary>
        /// Must be initialized for the dashboard's application before its Fields are queried
        /// further down.
        /// </summary>
        private readonly Core.Interfaces.Common.IApplicationDataContainer _applicationDataContainer;
        private readonly IDwhService _dwhService;

        #endregion

        /// <summary>
        /// Returns the computed result for one dashboard item in this order: dashboard lookup,
        /// caller authorization, license check, config preparation, filter and field checks, data
        /// set access, then the query.
        /// </summary>
        [HttpPost("dashboard-item-data-load")]
        [TicketUser]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [ProducesResponseType(typeof(SerializationTypes.GraphResults.BaseGraphResult), (int)HttpStatusCode.OK)]
        [Middlewares.TraceEventsCollecting]
        public async Task<IActionResult> GetDataConfigsQueryResult([FromBody] DashboardItemInputViewModel dashboardItem, int authStep, CancellationToken cToken)
        {
            // Stays empty on the ticket path, and is checked again before the data set access
            // checks.
            var userId = string.Empty;
            Models.SharedResource? dashboardItemResource = null;
            Models.Dashboard? dashboard;
            Core.Operations.OperationResult<bool> isTicketUser;
            // Everything inside this block is traced as business checks; an early return leaves
            // the scope through its Dispose.
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Business checks"))
            {
                dashboard = await _db.Dashboards.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Id == dashboardItem.DashboardId, cToken);

                // An unknown dashboard id gives 404 before any access check.
                if (dashboard == null)
                    return ResponseHelper.ErrorResponse(_localizerShared["DashboardIsNotFound"].ToString(), (int)HttpStatusCode.NotFound);

                // On Failure the error is only logged and dashboardItemResource stays null; on
                // Success the shared resource for this request is loaded. Result tells whether the
                // caller holds a ticket.
                isTicketUser = (Core.Operations.OperationResult<bool>)_ticketUserProvider.TryGetUserTicket(out var ticket);
                if (isTicketUser.Status == Core.Operations.StatusOperation.Failure)
                {
                    _logger.LogError(isTicketUser.Exception!.Message);
                }
                else if (isTicketUser.Status == Core.Operations.StatusOperation.Success)
                {
                    var dashboardItemResourceResult = await User.GetSharedResource(Request, _db, _localizerShared, cToken);
                    dashboardItemResource = dashboardItemResourceResult.Result;
                }

                bool appIsNotAccessible;
                // The token path is taken when there is no ticket or the shared resource demands
                // authentication; otherwise access is checked by ticket.
                if (!isTicketUser.Result || dashboardItemResource.IsAuthNeeded)
                {
                    var userTokenString = Request.Headers.GetUserToken();
                    var userClaimsFromToken = _jwtSecurityTokenService.GetUserClaimsFromToken(userTokenString);
                    var reportTokenClaim = userClaimsFromToken.Claims.FirstOrDefault(claim => claim.Type == "Report")?.Value;
                    // A Report claim of true means the token carries a user name, which is mapped
                    // to a user id; an unknown name gives 403.
                    if (reportTokenClaim != null && bool.Parse(reportTokenClaim))
                    {
                        var userName = userClaimsFromToken.Claims.FirstOrDefault(claim => claim.Type == System.Security.Claims.ClaimsIdentity.DefaultNameClaimType)?.Value;
                        userId = await _usersService.GetUserIdByName(userName);

                        if (string.IsNullOrEmpty(userId))
                            return ResponseHelper.ErrorResponse(_localizerShared["UserIsNotFound"].ToString(), (int)HttpStatusCode.Forbidden);
                    }
                    else
                    {
                        // Otherwise the id is read from the token itself, with
                        // CancellationToken.None, so this lookup is not cancelled with the
                        // request.
                        userId = await _usersService.GetCurrentUserIdAsync(userTokenString, CancellationToken.None);
                    }

                    appIsNotAccessible = false;
                    var isResourceAccessible = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, dashboard.ApplicationId.ToString(), ZaldeTecOperations.Read, cToken);
                    appIsNotAccessible = !isResourceAccessible;

                    // Read access is needed on both the application and the dashboard; missing
                    // either gives 403.
                    var dashIsNotAccessible = !await _resourceService.IsResourceAccessible(userId, ResourceType.Dashboard, dashboard.Id.ToString(), ZaldeTecOperations.Read, cToken);
                    if (appIsNotAccessible || dashIsNotAccessible)
                        return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
                }
                else
                {
                    // Ticket path: the same two resources are checked against the ticket, by their
                    // integer ids.
                    var isAppAllowed = await _ticketUserAccessChecker.CheckByTicketAsync<int>(
                        ResourceType.Application,
                        dashboard.ApplicationId,
                        ZaldeTecOperations.Read.AllowOperationType,
                        ticket,
                        cToken
                    );
                    appIsNotAccessible = !isAppAllowed;

                    var isReportAllowed = await _ticketUserAccessChecker.CheckByTicketAsync<int>(
                        ResourceType.Dashboard,
                        dashboard.Id,
                        ZaldeTecOperations.Read.AllowOperationType,
                        ticket,
                        cToken
                    );
                    var reportIsNotAccessible = !isReportAllowed;

                    if (appIsNotAccessible || reportIsNotAccessible)
                        return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
                }

                // The graph instance is built only to test whether the type is a special graph.
                var graphType = GraphRecordActivator.CreateIGraphInstanceFromGraphType(dashboardItem.GraphType);
                if (graphType is ISpecialGraph)
                {
                    // An unlicensed special graph gives 402, with the schema's message when a
                    // schema exists for that graph and a fixed message otherwise.
                    if (!await _licensesService.IsSpecialGraphsEnabledByLicense())
                    {
                        var graphTypeSchema = _graphTypeSchemas.FirstOrDefault(g => g.Type.Graph == graphType.Graph);
                        if (graphTypeSchema != null)
                        {
                            return ResponseHelper.ErrorResponse(graphTypeSchema.LicenseMessage,
                                (int)HttpStatusCode.PaymentRequired);
                        }

                        return ResponseHelper.ErrorResponse("Отсутствует лицензия на данный тип визуализации",
                            (int)HttpStatusCode.PaymentRequired);
                    }
                }
            }

            // The current user's RLS filters replace any RlsFilters sent in the request body.
            var dataConfigAdditional = dashboardItem.DataConfigAdditional;
            var rlsFilters = await _restrictionsService.GetRlsFiltersForCurrentUserAsync(dashboard.ApplicationId, cToken);
            dataConfigAdditional.RlsFilters = rlsFilters;

            // Localized once because it serves both as a warning text and as the 422 error body.
            var cannotConnectFieldsErrorString = _localizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString();
            var warnings = new List<string>();

            // Loads the application data used by formula preparation and by the field lookup
            // below.
            await _applicationDataContainer.InitializeAsync(dashboard.ApplicationId, cToken);

            try
            {
                // A validation failure returns 400 with the messages joined one per line.
                var validateFormulasResult = _dataConfigService.ValidateFormulas(dashboardItem);
                if (validateFormulasResult.Status != StatusOperation.Success)
                    return BadRequest(new ErrorResponse(string.Join("\n", validateFormulasResult.Result!)));

                if (dashboardItem.DataConfigs != null)
                {
                    warnings.AddRange(_warningsCollectingService.CollectFormulaFiltersWarnings(dashboardItem.DataConfigs, dashboard.ApplicationId));
                    // Tags each data item with where it came from: key "columns" gives Column,
                    // "rows" gives Row, and any other key gives null.
                    foreach (var key in dashboardItem.DataConfigs.Keys)
                    {
                        dashboardItem.DataConfigs[key].Data.ForEach(item =>
                        {
                            item.Properties.ApplyFor = key switch
                            {
                                "columns" => RowOrColumnType.Column,
                                "rows" => RowOrColumnType.Row,
                                _ => null
                            };
                        });
                    }
                }

                // Additional config is prepared before formulas, and formulas are prepared with
                // forResult set to true.
                _dataConfigService.PrepareDataConfigAdditional(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional,
                    dashboard.ApplicationId, dashboardItem.GraphType);
                _dataConfigService.PrepareFormulasInDataConfig(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional,
                    dashboard.ApplicationId, forResult: true);
            }
            catch (TokenMissingException e) when (e.Action == ActionReceiveToken.Redirect)
            {
                // RedirectPreserveMethod answers 307, so the client repeats the POST to the token
                // endpoint, whose callback points back here with the memory key.
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink="
                                              + $"/api/v0/dashboard-item-data-load&memoryKey={e.MemoryKey}");
            }
            catch (FormulaSyntaxException e)
            {
                // With a known source the message reads as the formula, " = ", then the error,
                // e.g. "A+ = <message>".
                return e.SourceFormula != null
                    ? ResponseHelper.ErrorResponse(e.SourceFormula + " = " + e.Message)
                    : ResponseHelper.ErrorResponse(e.Message);
            }
            catch (FieldNotFoundException e)
            {
                // Names the missing field, and also the formula title when there is one.
                return ResponseHelper.ErrorResponse(
                    $"{(string.IsNullOrEmpty(e.FormulaTitle) ? "Field " + e.NotFoundField + " not found" : $"Field {e.NotFoundField} not found in formula \"{e.FormulaTitle}\"")}");
            }
            catch (FormulaNotFoundException e)
            {
                return ResponseHelper.ErrorResponse(_localizer["FormulaNotFound", e.FormulaName].ToString(), (int)HttpStatusCode.NotFound);
            }
            catch (FormulaCycleReferenceDetectException e)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["FormulaHaveCycleReference", e.Formula, e.CycledFormula].ToString());
            }
            catch (FormulaDifferentModeException)
            {
                return ResponseHelper.ErrorResponse(_localizer["FormulaDifferentMode"].ToString());
            }
            catch (SpecifiedFieldsCouldNotBeConnected)
            {
                // Fields that cannot be joined give 422 rather than 400.
                return ResponseHelper.ErrorResponse(cannotConnectFieldsErrorString, 422);
            }
            catch (FormulaParsingReferenceNotFoundException e)
            {
                return ResponseHelper.ErrorResponse(e.ToString());
            }
            catch (InvalidTypeGardeBexException e)
            {
                return ResponseHelper.ErrorResponse(string.Format(_localizer["InvalidTypeGardeBex"].ToString(), e.StartPosition));
            }
            catch (Exception e)
            {
                // Any other preparation failure returns its raw message.
                return ResponseHelper.ErrorResponse(e.Message);
            }

            // js and jsTable skip the limit check; other types validate view options against their
            // handler's query limit, using 0 when the handler has none.
            if (!(dashboardItem.GraphType == GraphType.js || dashboardItem.GraphType == GraphType.jsTable))
            {
                int? queryLimit = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(dashboardItem.GraphType).QueryLimit;
                dashboardItem.ViewOptions?.CheckValues(queryLimit ?? 0);
            }

            if (dashboardItem.DataConfigAdditional?.ExtraHints != null)
            {
                // A missing-field failure drops the hints and continues, a duplicate name returns
                // the localized error keyed by the exception message, and any other outcome keeps
                // the hints.
                var isSuccess = dashboardItem.DataConfigAdditional.ExtraHints.Validate();
                switch (isSuccess.Status)
                {
                    case Core.Operations.StatusOperation.Failure when isSuccess.Exception is FieldDoesntExistException:
                        dashboardItem.DataConfigAdditional.ExtraHints = null;
                        break;
                    case Core.Operations.StatusOperation.Failure when isSuccess.Exception is DuplicateNameException:
                        return ResponseHelper.ErrorResponse(_localizer[isSuccess.Exception.Message]);
                }
            }

            // Guarantees a non-null additional config for the filter removal and the query below.
            dashboardItem.DataConfigAdditional ??= new DataConfigAdditional();

            try
            {
                // Removed filters do not fail the request; a true result only adds the
                // cannot-connect text as a warning.
                if (_dataConfigService.RemoveInapplicableFilters(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId))
                {
                    warnings.Add(cannotConnectFieldsErrorString);
                }
            }
            catch (SpecifiedFieldsCouldNotBeConnected)
            {
                return ResponseHelper.ErrorResponse(cannotConnectFieldsErrorString, 422);
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }

            // The conditional-format config item is passed into field id collection so its fields
            // also go through the access checks below.
            var dataConfigItem =
                _dataSetsService.GetDataConfigItemFromConditionalFormat(dashboardItem.DataConfigAdditional.IsEnabledConditionNew,
                    dashboardItem.DataConfigAdditional, dashboard.ApplicationId);
            var fieldIds =
                dashboardItem.DataConfigs.GetAllFieldIds(dataConfigItem, dashboardItem.DataConfigAdditional, true);

            // Ids not present among the container's fields are dropped here.
            var fields = _applicationDataContainer.Fields
                .Where(w => fieldIds.Contains(w.Id))
                .ToImmutableList();

            // Any forbidden column among the used fields gives 403.
            if (await _restrictionsService.ContainsForbiddenColumnsAsync(fields, dashboard.ApplicationId, cToken))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
            }

            // Same condition as the token path above; ticket callers skip the per-data-set checks.
            // An empty user id here gives 404, not 403.
            if (!isTicketUser.Result || dashboardItemResource.IsAuthNeeded)
            {
                if (string.IsNullOrEmpty(userId))
                {
                    return ResponseHelper.ErrorResponse(_localizerShared["UserIsNotFound"].ToString(), (int)HttpStatusCode.NotFound);
                }
                // Calculation data sets are left out; every other data set behind a used field
                // must be readable.
                var datasetIds = fields
                    .Where(x => x.DataSetType != DataSetType.Calculation)
                    .Select(x => x.DataSetId.ToString());

                if (!await _resourceService.IsAllResourcesAccessible(userId, ResourceType.DataSet, datasetIds,
                        ZaldeTecOperations.Read, cToken))
                {
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
                }
            }

            // The data source is resolved only after all access checks have passed.
            var dataSource = await DataSourceHelper.GetDataSourceAsync(_applicationDataContainer, _dwhService, _db, cToken);

            // Duplicate aliases across the data configs are rejected before the query is built.
            if (!dashboardItem.DataConfigs.IsAliasesUniqueness())
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AllAliasesShouldBeUnique"].ToString());
            }

            try
            {
                // The item is identified by Key when it is not blank, otherwise by Id as a string;
                // forTuningQuery is false for normal loads.
                var result = await _dataSetsService.PrepareDashboardItemResultAsync(dashboardItem.DataConfigs,
                    dashboardItem.DataConfigAdditional, dashboardItem.ViewOptions, dashboard.ApplicationId, dataSource,
                    dashboardItem.GraphType, dashboardItem.FlatDataConfigs, forTuningQuery: false, cToken,
                    !string.IsNullOrWhiteSpace(dashboardItem.Key) ? dashboardItem.Key : dashboardItem.Id.ToString());

                // Warnings are assigned only when at least one was collected.
                if (warnings.Any())
                    result.Warnings = warnings;
                return Ok(result);
            }
            catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink="
                                              + $"/api/v0/dashboard-item-data-load&memoryKey={ex.MemoryKey}");
            }
            catch (FormulaMeasureException ex)
            {
                // Each handler below stores the exception in the trace logger before mapping it to
                // a response.
                _traceEventsLogger.Exception = ex;
                return ResponseHelper.ErrorResponse(_localizerShared["FormulaMeasureException", ex.Measure].ToString());
            }
            catch (UnsupportedNestingGardeBexException ex)
            {
                _traceEventsLogger.Exception = ex;
                // The message names the parent function and its children joined by ", ", e.g.
                // children A and B give "A, B".
                return ResponseHelper.ErrorResponse(_localizerShared["UnsupportedNestingGardeBexException",
                        Enum.GetName(ex.ParentFunctionType), ex.ChildrenFunctionType.Select(Enum.GetName).Aggregate((a, b) => a + ", " + b)]
                    .ToString());
            }
            catch (QueryHandleException ex)
            {
                _traceEventsLogger.Exception = ex;
                // Shows a generic localized error carrying the request id, and passes along the
                // failed query.
                return ResponseHelper.ErrorResponse(_localizer["QueryHandlerError", $"Request ID: {_requestId.Value}"].ToString(), query: ex.Query);
            }
            catch (QueryConstructionException ex)
            {
                _traceEventsLogger.Exception = ex;
                return ResponseHelper.ErrorResponse(_localizer["QueryConstructionError", ex.Message].ToString());
            }
            catch (FieldDoesntExistException ex)
            {
                _traceEventsLogger.Exception = ex;
                return BadRequest(new ErrorResponse(_localizer["FieldDoesntExistException", ex.Formula, ex.FieldAlias].ToString()));
            }
            catch (SpecifiedFieldsCouldNotBeConnected ex)
            {
                _traceEventsLogger.Exception = ex;
                return ResponseHelper.ErrorResponse(cannotConnectFieldsErrorString, 422);
            }
            catch (ClickHouseServerException ex)
            {
                _traceEventsLogger.Exception = ex;
                // Server error code 241 gives 502 with the server's message; other codes give 500
                // with the generic error, the request id and the query.
                return ex.ErrorCode == 241
                    ? ResponseHelper.ErrorResponse(ex.Message, (int)HttpStatusCode.BadGateway)
                    : ResponseHelper.ErrorResponse(_localizer["QueryHandlerError", $"Request ID: {_requestId.Value}"].ToString(), (int)HttpStatusCode.InternalServerError, query: ex.Query);
            }
            catch (HttpRequestException ex)
            {
                _traceEventsLogger.Exception = ex;
                // HTTP failures, and data sets that are not loaded, give 500 with the raw message.
                return ResponseHelper.ErrorResponse(ex.Message, (int)HttpStatusCode.InternalServerError);
            }
            catch (DataSetIsNotLoadedException ex)
            {
                _traceEventsLogger.Exception = ex;
                return ResponseHelper.ErrorResponse(ex.Message, (int)HttpStatusCode.InternalServerError);
            }
        }

        [Obsolete("В будущих релизах запланировано удаление")]
        [HttpGet("dataset-tables")]
        [ProducesResponseType(typeof(List<string>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        public async Task<JsonResult> GetDataSetTables(int datasource_id)
        {
            var datasets = await _db.DataSets
                .Where(w => w.DataSourceId == datasource_id)
                .AsNoTracking()
                .ToListAsync();
            // The first unreadable data set stops the loop with 403.
            foreach (var d in datasets)
            {
                var isResourceAccessible =
                    await _resourceService.IsResourceAccessible(User, ResourceType.DataSet, d.Id.ToString(),
                        ZaldeTecOperations.Read);
                if (!isResourceAccessible)
                {
                    // The status is set on the response directly because the method returns a
                    // JsonResult rather than an IActionResult.
                    Response.StatusCode = 403;
                    return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
                }
            }

            // Table names come from the data sets service, not from the data sets loaded above.
            return new JsonResult(await _dataSetsService.GetDatabaseTables(datasource_id));
        }
    }
}
