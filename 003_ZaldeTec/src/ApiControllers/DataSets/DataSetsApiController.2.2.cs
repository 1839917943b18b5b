/*
 * Serves the dashboard-item data-load endpoint: it maps the typed request onto the older input
 * model and authorizes the caller through a ticket or a bearer token. It then checks the license
 * for special graph types, validates and normalizes the data configs, applies restrictions and
 * data-set access checks, and asks QueryDataService to build the graph result.
 * ValidateAndPrepareInputData changes the input model in place and returns warnings, throwing
 * plain exceptions that HandleValidateAndPrepareInputDataException turns into responses.
 * CheckAccessToDataSetsAsync returns null when access is allowed and an error result otherwise.
 * HandleGetDataResultException maps failures raised while querying to HTTP status codes.
 */
using System.Data;
using System.Security.Claims;
using ClickHouse.Client;
using DataMigration.Enums;
using ExternalUserImport.Externals.Services.Interfaces;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Collections;
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.DataSourceFileEtlInfo;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Interfaces.MetaInfo;
using ZaldeTec.Core.Interfaces.SchemaUpdater;
using ZaldeTec.Core.LogLevelManagers;
using ZaldeTec.Core.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Provides.Abstractions;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.ETL;
using ZaldeTec.Datasets.Interfaces;
using ZaldeTec.DTOs.DataSets;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.ETL;
using ZaldeTec.ETL.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.ExternalUserImport.Helpers;
using ZaldeTec.Infrastructure.Clickhouse;
using ZaldeTec.Infrastructure.Clickhouse.Helpers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Interfaces.Managers;
using ZaldeTec.Infrastructure.Models.DataMigration;
using ZaldeTec.Infrastructure.Providers.User;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.Clickhouse;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Graph;
using ZaldeTec.Queries.Query;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Results.Datasets;
using ZaldeTec.Results.DBs;
using ZaldeTec.Results.ETLs;
using ZaldeTec.Resources.DataSourceImport;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.ClickhouseService;
using ZaldeTec.Services.Filters;
using ZaldeTec.Services.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Query;
using ZaldeTec.Services.Jwt;
using ZaldeTec.Services.PostgresService;
using ZaldeTec.Services.QueryService;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Services.RepositoryService.Clickhouse;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Dashboard.RootFilter;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.Validators;
using ZaldeTec.ViewModels.DataSourceFileETLInfo.Validators;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.Export;
using ZaldeTec.ViewModels.Field;
using ZaldeTec.ViewModels.QueryModels;
using ZaldeTec.ViewModels.RLS.Helpers;
using ZaldeTec.ViewModels.Sandbox;
using ZaldeTec.ViewModels.Tenant;
using ZaldeTec.ViewModels.User.Profile;
using Swashbuckle.AspNetCore.Annotations;
using ZiggyCreatures.Caching.Fusion;
using ETLField = ZaldeTec.ViewModels.Etl.ETLField;
using File = System.IO.File;
using JsonException = System.Text.Json.JsonException;

namespace ZaldeTec.ApiControllers.DataSets
{
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        [HttpPost("dashboard-item-data-load")]
        [TicketUser]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(BaseGraphResult), 200)]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Application, new[] { AllowOperationType.Read })]
        [AccessesDescription(ResourceType.Dashboard, new[] { AllowOperationType.Read })]
        [AccessesDescription(ResourceType.DataSet, new[] { AllowOperationType.Read })]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataConfigsQueryResultAsync([FromBody] DashboardItemInputViewModelTyped dashboardItemTyped, int authStep, CancellationToken cToken)
        {
            // The rest of the method works on the older model; its FlatDataConfigs from the map is
            // replaced right after, so the mapped value is never used.
            DashboardItemInputViewModelOld dashboardItem =
                Mapper.Map<DashboardItemInputViewModelOld>(dashboardItemTyped);
            // ClearFlatDataConfig gets the typed config and each optional additional section, each
            // passed as null when TypedDataConfigAdditional is absent. Its result is mapped back
            // into the dictionary shape the old model expects.
            dashboardItem.FlatDataConfigs = Mapper.Map<Dictionary<string, DataConfigItem>>(
                DashboardItemRepositoryService.ClearFlatDataConfig(
                    dashboardItemTyped.FlatDataConfigs,
                    dashboardItemTyped.TypedDataConfig,
                    dashboardItemTyped.TypedDataConfigAdditional?.ConditionalFormatViewModels,
                    dashboardItemTyped.TypedDataConfigAdditional?.ConditionalDisplayViewModel,
                    dashboardItemTyped.TypedDataConfigAdditional?.ReferenceLineViewModels,
                    dashboardItemTyped.TypedDataConfigAdditional?.TypedExtraHints,
                    dashboardItemTyped.TypedDataConfigAdditional?.AppliedDrill));
            // userId stays empty when the ticket branch is taken, and ApplyRestrictionsAsync later
            // receives that empty string.
            var userId = string.Empty;
            // Set only when the ticket lookup succeeds; its IsAuthNeeded flag then decides whether
            // a ticket holder must still go through the token branch.
            SharedResource dashboardItemResource = null;
            Dashboard dashboard;
            IOperationResult<bool> isTicketUser;

            // All business checks up to the license test are logged under one trace scope; every
            // early return leaves the scope through the using block.
            using (TraceEventsLoggerExtensions.DeriveTraceEventsLogScope(lyy, "Business checks"))
            {
                // Application is included because its id feeds the access checks and the entity
                // itself is passed to ApplyRestrictionsAsync; AsNoTracking fits because the
                // dashboard is only read.
                dashboard = await Db.Dashboards.Include(d => d.Application).AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Id == dashboardItem.DashboardId, cToken);
                if (dashboard == null)
                {
                    return ResponseHelper.ErrorResponse(LocalizerShared["DashboardIsNotFound"].ToString(), 404);
                }

                // An Exception status is only logged and does not end the request; a Success
                // status loads the shared resource tied to the request.
                isTicketUser = lzb.TryGetUserTicket(out var ticket);
                if (isTicketUser.Status == StatusOperation.Exception)
                {
                    lyt.LogError(isTicketUser.Exception.Message);
                }
                else if (isTicketUser.Status == StatusOperation.Success)
                {
                    dashboardItemResource = (await User.GetSharedResource(Request, Db, LocalizerShared, cToken)).Result;
                }

                bool appIsNotAccessible = false;
                bool dashboardIsNotAccessible = false;
                // Token branch: taken when no ticket was obtained or when the shared resource
                // demands authentication even for ticket holders. The else branch checks the same
                // two resources against the ticket instead of a user id.
                if (!isTicketUser.Result || dashboardItemResource.IsAuthNeeded)
                {
                    var tcgToken = Request.Headers.GetUserToken();
                    var claimsPrincipal = lyz.GetUserClaimsFromToken(tcgToken);
                    // A token whose Report claim parses to true resolves the user by its name
                    // claim. bool.Parse ignores case and throws on values other than true or
                    // false. Every other token resolves the current user from the token itself.
                    if (claimsPrincipal.Claims.FirstOrDefault(claim => claim.Type == "Report")
                            ?.Value is { } userauth && bool.Parse(userauth))
                    {
                        var username = claimsPrincipal.Claims
                            .FirstOrDefault(claim => claim.Type == ClaimTypes.Name)?.Value;
                        userId = await UsersService.GetUserIdByName(username);
                        if (string.IsNullOrEmpty(userId))
                        {
                            // An unknown report user is refused with 403 before any resource check
                            // runs.
                            return ResponseHelper.ErrorResponse(LocalizerShared["UserIsNotFound"].ToString(), 403);
                        }
                    }
                    else
                    {
                        userId = await UsersService.GetCurrentUserIdAsync(tcgToken);
                    }

                    // Both the application and the dashboard must be readable; failing either
                    // check gives the same 403.
                    appIsNotAccessible = !await ResourceService.IsResourceAccessible(userId, ResourceType.Application,
                        dashboard.ApplicationId.ToString(),
                        ZaldeTecOperations.Read, cToken);
                    dashboardIsNotAccessible = !await ResourceService.IsResourceAccessible(
                        userId: userId,
                        resourceType: ResourceType.Dashboard,
                        resourceId: dashboard.Id.ToString(),
                        operation: ZaldeTecOperations.Read,
                        cToken: cToken);

                    if (appIsNotAccessible || dashboardIsNotAccessible)
                    {
                        return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
                    }
                }
                else
                {
                    // The ticket checks pass the integer ids as they are, while the token branch
                    // passes them as strings.
                    appIsNotAccessible = !await lza.CheckByTicketAsync<int>(ResourceType.Application,
                        dashboard.ApplicationId,
                        ZaldeTecOperations.Read.AllowOperationType,
                        ticket,
                        cToken);
                    dashboardIsNotAccessible = !await lza.CheckByTicketAsync<int>(ResourceType.Dashboard,
                        dashboard.Id, ZaldeTecOperations.Read.AllowOperationType, ticket, cToken);
                    if (appIsNotAccessible || dashboardIsNotAccessible)
                    {
                        return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
                    }
                }

                // The graph instance is created only to test whether its type is a special graph
                // that needs a license.
                var graphType = GraphRecordActivator.CreateIGraphInstanceFromGraphType(dashboardItem.GraphType);

                if (graphType is ISpecialGraph)
                {
                    var specialGraphsEnabled = await lys.IsSpecialGraphsEnabledByLicense();
                    if (!specialGraphsEnabled)
                    {
                        // A schema-specific license message is preferred, with status 402; the
                        // literal message below is the fallback when no schema matches the graph.
                        var graphTypeSchema =
                            _graphTypeSchemas.FirstOrDefault(g => g.Type.Graph == graphType.Graph);
                        if (graphTypeSchema != null)
                        {
                            return ResponseHelper.ErrorResponse(graphTypeSchema.LicenseMessage, 402);
                        }

                        return ResponseHelper.ErrorResponse("Отсутствует лицензия на данный тип визуализации", 402);
                    }
                }
            }

            // lzc is initialized for the dashboard's application before its DataSetFields and
            // DataSourceId are read further down.
            await lzc.InitializeAsync(dashboard.ApplicationId, cToken);

            var warnings = new List<string>();
            try
            {
                // Validation changes dashboardItem in place, so every later step sees the prepared
                // configs; any exception it throws becomes an error response here.
                warnings.AddRange(ValidateAndPrepareInputData(dashboardItem, dashboard));
            }
            catch (Exception e)
            {
                return HandleValidateAndPrepareInputDataException(e);
            }

            // This must follow validation, because ValidateAndPrepareInputData sets
            // ConditionalDataConfigItem and always leaves DataConfigAdditional non-null.
            var fieldIds = dashboardItem.DataConfigs.GetAllFieldIds(dashboardItem.DataConfigAdditional.ConditionalDataConfigItem, dashboardItem.DataConfigAdditional, true);

            // Only fields known to the initialized lzc are kept; ids with no matching field simply
            // drop out.
            var fields = lzc.DataSetFields.Where(w => fieldIds.Contains(w.Id)).ToList();
            var result = await ApplyRestrictionsAsync(fields, dashboardItem, dashboard.Application, userId, cToken);
            // Field-connection failures become 422, other exceptions 500, and denial 403; on
            // success the returned strings are added to the warnings. Other statuses fall through
            // without a response.
            switch (result.Status)
            {
                case StatusOperation.Exception:
                    var statusCode = result.Exception is SpecifiedFieldsCouldNotBeConnected ? 422 : 500;
                    return ResponseHelper.ErrorResponse(result.Message, statusCode);
                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
                case StatusOperation.Success:
                    warnings.AddRange(result.Result);
                    break;
            }

            // Same condition as the token branch above, so the data-set access check runs only for
            // callers identified by a user id.
            if (!isTicketUser.Result || dashboardItemResource.IsAuthNeeded)
            {
                var checkResult = await CheckAccessToDataSetsAsync(userId, fields, cToken);
                if (checkResult != null)
                {
                    return checkResult;
                }
            }

            // The data source comes from the id held by lzc after initialization, not from the
            // request.
            var dataSource = await DataSourceHelper.GetDataSourceByIdAsync(Db, lzc.DataSourceId, cToken);


            try
            {
                // Calendars are refreshed only for sandbox-data fields, and Distinct keeps a data
                // set from being refreshed twice.
                var dataSetIds = fields.Where(f => f.EtlTableType == EtlTableType.SandboxData).Select(f => f.DataSetId)
                    .Distinct().ToList();
                await lzf.RefreshCalendarsAsync(dataSetIds, cToken: cToken);
                var baseGraphResult = await QueryDataService.PrepareDashboardItemResultAsync(
                    dashboardItem.DataConfigs,
                    dashboardItem.DataConfigAdditional,
                    dashboardItem.ViewOptions,
                    dashboard.ApplicationId,
                    dataSource,
                    dashboardItem.GraphType, dashboardItem.FlatDataConfigs,
                    cToken: cToken);

                // Add Warnings.
                if (warnings.Any())
                {
                    // Warnings are assigned only when present, so the property is left untouched
                    // when there is nothing to report.
                    baseGraphResult.Warnings = warnings;
                }

                return Ok(baseGraphResult);
            }
            catch (Exception modeException)
            {
                // Failures from the calendar refresh and from the query are both handled by the
                // same exception mapper.
                return HandleGetDataResultException(modeException);
            }
        }

        /// <summary>
        /// Maps a query-time exception to a response by its type, recording most of them on lyy
        /// first. Anything unmatched, including a TokenMissingException whose action is not
        /// Redirect, ends as a 400 carrying the exception message.
        /// </summary>
        private IActionResult HandleGetDataResultException(Exception exception)
        {
            switch (exception)
            {
                case TokenMissingException tokenMissingException:
                    switch (tokenMissingException.Action)
                    {
                        case ActionReceiveToken.Redirect:
                            lyt.LogTrace("Redirect to get TGS for external service.");
                            // RedirectPreserveMethod keeps the POST method; the memory key from
                            // the exception travels in the query string together with this
                            // endpoint as the callback link.
                            return RedirectPreserveMethod(
                                $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dashboard-item-data-load&memoryKey={tokenMissingException.MemoryKey}");
                    }

                    break;
                case FormulaMeasureException formulaMeasureException:
                    lyy.Exception = formulaMeasureException;
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["FormulaMeasureException", formulaMeasureException.Measure].ToString(), 400);
                case UnsupportedNestingGardeBexException e:
                    lyy.Exception = e;
                    // The child function types are joined as "A, B" for the message; Aggregate
                    // without a seed throws if that list is empty.
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["UnsupportedNestingGardeBexException",
                            Enum.GetName(e.ParentFunctionType),
                            e.ChildrenFunctionType.Select(Enum.GetName).Aggregate((a, b) => a + ", " + b)].ToString(),
                        400);
                case QueryHandleException queryHandleException:
                    lyy.Exception = queryHandleException;
                    // The message carries the request id from lyx.Value, and the failing query is
                    // handed to the response as extra data.
                    return ResponseHelper.ErrorResponse(Localizer["QueryHandlerError", "Request ID: " + lyx.Value].ToString(), 400, queryHandleException.Query);
                case QueryConstructionException queryConstructionException:
                    lyy.Exception = queryConstructionException;
                    // The construction error's own message is placed inside the localized text and
                    // returned as 400.
                    return ResponseHelper.ErrorResponse(
                        Localizer["QueryConstructionError", queryConstructionException.Message].ToString(), 400);
                case FieldDoesntExistException fieldDoesntExistException:
                    lyy.Exception = fieldDoesntExistException;
                    // Unlike the other cases this builds the 400 through BadRequest directly, with
                    // the formula and field alias inside the message.
                    return BadRequest(new ErrorResponse(Localizer["FieldDoesntExistException",
                        fieldDoesntExistException.Formula, fieldDoesntExistException.FieldAlias].ToString(), null));
                case SpecifiedFieldsCouldNotBeConnected specifiedFieldsCouldNotBeConnected:
                    lyy.Exception = specifiedFieldsCouldNotBeConnected;
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString(),
                        422);
                case ClickHouseServerException clickHouseServerException:
                    lyy.Exception = clickHouseServerException;
                    // Server error code 241 is returned as 502 with the server's own message; any
                    // other server error becomes 500 with the generic localized message and the
                    // query.
                    if (clickHouseServerException.ErrorCode == 241)
                    {
                        return ResponseHelper.ErrorResponse(clickHouseServerException.Message, 502);
                    }

                    return ResponseHelper.ErrorResponse(
                        Localizer["QueryHandlerError", "Request ID: " + lyx.Value].ToString(), 500,
                        clickHouseServerException.Query);
                case HttpRequestException httpRequestException:
                    lyy.Exception = httpRequestException;
                    // HTTP failures and data sets that are not loaded both pass their raw message
                    // through with status 500.
                    return ResponseHelper.ErrorResponse(httpRequestException.Message, 500);
                case DataSetIsNotLoadedException dataSetIsNotLoadedException:
                    lyy.Exception = dataSetIsNotLoadedException;
                    return ResponseHelper.ErrorResponse(dataSetIsNotLoadedException.Message, 500);
            }

            return ResponseHelper.ErrorResponse(exception.Message, 400);
        }

        /// <summary>
        /// Returns null when the user may read every non-sandbox data set among the fields, or when
        /// there are none; otherwise returns the error result to send. An empty userId yields 404
        /// rather than 403.
        /// </summary>
        private async Task<IActionResult> CheckAccessToDataSetsAsync(string userId, List<DataSetFieldDTO> fields, CancellationToken cToken = default)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["UserIsNotFound"].ToString(), 404);
            }

            // Sandbox-data fields are excluded here, so a request using only sandbox fields skips
            // the check entirely.
            var dataSetIds =
                fields.Where(f => f.EtlTableType != EtlTableType.SandboxData).Select(f => f.DataSetId).Distinct()
                    .ToList();
            if (dataSetIds.Count > 0)
            {
                // The direct flag is read from the first matching data set only and used for the
                // whole list; FirstAsync throws if none of the ids exists.
                var isDirect = (await Db.DataSets.FirstAsync(set => dataSetIds.Contains(set.Id), cToken)).IsDirect;

                var accessibilityCheckResult = await ResourceService.CheckDataSetAccessibilityAsync(userId,
                    dataSetIds,
                    ZaldeTecOperations.Read,
                    isDirect,
                    cToken: cToken);

                // One combined result covers all listed data sets, and its message becomes the 403
                // body.
                if (accessibilityCheckResult.Accessible == false)
                {
                    return ResponseHelper.ErrorResponse(accessibilityCheckResult.Message, 403);
                }
            }

            return null;
        }

        /// <summary>
        /// Validate the data.
        /// Formula validation.
        /// Remove inapplicable filters.
        /// Create FlatDataConfig.
        /// Check the data configs for non-existent fields.
        /// Is the Data Config Aliases unique among themselves.
        /// </summary>
        /// <param name="dashboardItem"></param>
        /// <param name="dashboard"></param>
        /// <returns>Warnings</returns>
        private List<string> ValidateAndPrepareInputData(
            DashboardItemInputViewModelOld dashboardItem,
            Dashboard dashboard)
        {
            var warnings = new List<string>();

            // Guarantees a non-null additional config, since every helper below receives it and
            // the method dereferences it directly.
            dashboardItem.DataConfigAdditional ??= new DataConfigAdditional();

            // Flat data configs are prepared first, because conditional format preparation and the
            // conditional display lookup below read the prepared dictionary.
            dashboardItem.FlatDataConfigs =
                lyu.PrepareFlatDataConfigs(dashboardItem.FlatDataConfigs);
            // TotalsMode goes through the same preparation, but only when it is present.
            if (dashboardItem.DataConfigAdditional.TotalsMode != null)
            {
                dashboardItem.DataConfigAdditional.TotalsMode =
                    lyu.PrepareFlatDataConfigs(dashboardItem.DataConfigAdditional.TotalsMode);
            }

            lyu.PrepareConditionalFormat(dashboardItem.DataConfigAdditional, dashboardItem.FlatDataConfigs);

            // A non-success result throws with its messages joined by newlines; two formula
            // errors, for example, become one message on two lines.
            var validateFormulas = lyu.ValidateFormulas(dashboardItem);
            if (validateFormulas.Status != StatusOperation.Success)
            {
                throw new Exception(string.Join('\n', validateFormulas.Result));
            }

            if (dashboardItem.DataConfigs != null)
            {
                // Formula filter warnings are gathered only when DataConfigs exists and are
                // returned with any others.
                warnings.AddRange(
                    lyv.CollectFormulaFiltersWarnings(dashboardItem.DataConfigs, dashboard.ApplicationId));
                // Each item's ApplyFor comes from its config key: items under "columns" become
                // Column, items under "rows" become Row, and any other key sets null. The match is
                // exact and case-sensitive.
                foreach (var key in dashboardItem.DataConfigs.Keys)
                {
                    dashboardItem.DataConfigs[key].Data.ForEach((item) =>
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

            lyu.CheckDataConfigFieldsExistence(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional);
            lyu.PrepareDataConfigAdditional(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId, dashboardItem.GraphType);

            lyu.PrepareFormulasInDataConfig(dashboardItem.DataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId);
            lyu.PrepareDataFlatDataConfig(dashboardItem.FlatDataConfigs, dashboardItem.DataConfigAdditional, dashboard.ApplicationId);

            // js and jsTable skip the view-option limit check; every other graph type checks
            // ViewOptions against its handler's QueryLimit, using 0 when the handler defines none.
            switch (dashboardItem.GraphType)
            {
                case GraphType.js:
                case GraphType.jsTable:
                    // Skip the check for number of elements for js graphs.
                    break;
                default:
                    var queryLimit = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(dashboardItem.GraphType)
                        .QueryLimit;
                    dashboardItem.ViewOptions?.CheckValues(queryLimit ?? 0);
                    break;
            }

            // A missing field in the extra hints drops the hints without failing, a duplicate name
            // aborts with a localized message, and other exception types are ignored.
            var checkingExtraHintsResult = dashboardItem.DataConfigAdditional?.ExtraHints?.Validate();
            if (checkingExtraHintsResult?.Status == StatusOperation.Exception)
            {
                switch (checkingExtraHintsResult.Exception)
                {
                    case FieldDoesntExistException _:
                        dashboardItem.DataConfigAdditional.ExtraHints = null;
                        break;
                    case DuplicateNameException:
                        throw new Exception(Localizer[checkingExtraHintsResult.Exception.Message]);
                }
            }

            // When a conditional display source is set, its key with the prefix removed must exist
            // in FlatDataConfigs, because the dictionary indexer throws KeyNotFoundException
            // otherwise.
            if (!string.IsNullOrEmpty(dashboardItem.DataConfigAdditional.ConditionalDisplayViewModel?.Source))
            {
                dashboardItem.DataConfigAdditional.ConditionalDataConfigItem =
                    dashboardItem.FlatDataConfigs[
                        ConditionalService.GetFlatDataKeyWithoutPrefix(dashboardItem.DataConfigAdditional
                            .ConditionalDisplayViewModel.Source)];
            }

            // A true result means at least one filter was removed; the caller then gets a single
            // connection warning instead of an error.
            var removingInapplicableFiltersResult = lyu.RemoveInapplicableFilters(
                dashboardItem.DataConfigAdditional.DataFilterGroups,
                dashboardItem.DataConfigs,
                dashboardItem.DataConfigAdditional,
                dashboard.ApplicationId);
            if (removingInapplicableFiltersResult)
            {
                // Add Warning.
                warnings.Add(LocalizerShared["SpecifiedFieldsCouldNotBeConnected"].ToString());
            }

            // Runs after all preparation; a single duplicate alias rejects the whole item with a
            // localized message.
            if (!dashboardItem.DataConfigs.IsAliasesUniqueness())
            {
                throw new Exception(LocalizerShared["AllAliasesShouldBeUnique"].ToString());
            }

            return warnings;
        }
    }
}
