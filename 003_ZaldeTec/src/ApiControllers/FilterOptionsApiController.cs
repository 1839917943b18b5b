/*
 * Serves the values a dashboard filter can offer for one dataset field of an application, through
 * two POST endpoints and one GET endpoint. Each endpoint loads the application into the shared
 * per-request application data container and resolves the field. It then derives row-level filters
 * from the first section access table when the container has any; otherwise it refuses fields the
 * user has omits on and takes application RLS from the restrictions service. Read access is
 * checked next, by ticket when a POST request carries one and otherwise on the field's dataset and
 * the application. Only then are the field, user filters and RLS handed to the query data service,
 * whose result or failure is mapped to an HTTP response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ClickHouse.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Helpers.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.SectionAccess.Interfaces;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.FilterOptions;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Контроллер для FilterOptions
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Filter options API")]
    [ApiController]
    public class FilterOptionsApiController : ControllerBase
    {
        /// <summary>
        /// Queried directly by the GET and possible endpoints to find the application by its
        /// external Guid, its linked dataset ids or its linked data source.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Runs the distinct-value and possible-value queries; every endpoint calls it last, after
        /// all access checks have passed.
        /// </summary>
        private readonly IQueryDataService _queryDataService;
        private readonly IUsersService _usersService;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        /// <summary>
        /// Supplies the omit check and the application-level RLS when the container has no section
        /// access tables.
        /// </summary>
        private readonly IRestrictionsService _restrictionsService;
        private readonly ILogger<DataSetsApiController> _logger;
        /// <summary>
        /// Performs Read checks on DataSet and Application. In the POST filter-options path and in
        /// IsDataSetAccessibleAsync it is bound to an explicit user id through WithUser; the other
        /// checks call it directly.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        /// <summary>
        /// Its named scopes group the steps of the POST filter-options flow, and its Exception
        /// property records failures that are turned into error responses instead of being thrown.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
        private readonly ITicketUserAccessChecker _ticketUserAccessChecker;
        /// <summary>
        /// Tells whether the request carries a user ticket. When it does, access is checked against
        /// that ticket alone and the per-user dataset check is skipped.
        /// </summary>
        private readonly ITicketUserProvider _ticketUserProvider;
        /// <summary>
        /// Per-request state: Application, DataSetFields and SectionAccessTables are read only
        /// after InitializeAsync has been awaited, and every endpoint awaits it before touching
        /// them.
        /// </summary>
        private readonly IApplicationDataContainer _applicationDataContainer;
        /// <summary>
        /// Normalizes the flat data config carried by the POST paginator before the query service
        /// reads it.
        /// </summary>
        private readonly IDataConfigService _dataConfigService;
        /// <summary>
        /// Provides the DWH data source that the possible endpoint picks when the application has a
        /// non-direct dataset.
        /// </summary>
        private readonly IDwhService _dwhService;
        /// <summary>
        /// Prepares formula-typed sort items in place, using the request's variable overrides.
        /// </summary>
        private readonly IFormulasService _formulasService;
        /// <summary>
        /// Reports per-dataset connectivity, which is used to drop filter groups that cannot be
        /// joined to the target field.
        /// </summary>
        private readonly IModelRelationshipsConnectivityService _modelRelationshipsConnectivityService;
        /// <summary>
        /// Builds RLS filters and grants or denies access from a section access table for one user
        /// and set of fields.
        /// </summary>
        private readonly ISectionAccessTablesFacade _sectionAccessTablesFacade;

        /// Конструктор
        public FilterOptionsApiController(
            ZaldeTecDatabaseContext db,
            IQueryDataService queryDataService,
            IUsersService usersService,
            IAccessCheckerFacade accessCheckerFacade,
            IStringLocalizer<SharedResource> localizerShared,
            IRestrictionsService restrictionsService,
            ILogger<DataSetsApiController> logger,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
            ITicketUserAccessChecker ticketUserAccessChecker,
            ITicketUserProvider ticketUserProvider,
            IApplicationDataContainer applicationDataContainer,
            IDataConfigService dataConfigService,
            IDwhService dwhService,
            IFormulasService formulasService,
            IModelRelationshipsConnectivityService modelRelationshipsConnectivityService,
            ISectionAccessTablesFacade sectionAccessTablesFacade)
        {
            _db = db;
            _queryDataService = queryDataService;
            _usersService = usersService;
            _accessCheckerFacade = accessCheckerFacade;
            _localizerShared = localizerShared;
            _restrictionsService = restrictionsService;
            _logger = logger;
            _traceEventsLogger = traceEventsLogger;
            _ticketUserAccessChecker = ticketUserAccessChecker;
            _ticketUserProvider = ticketUserProvider;
            _applicationDataContainer = applicationDataContainer;
            _dataConfigService = dataConfigService;
            _dwhService = dwhService;
            _formulasService = formulasService;
            _modelRelationshipsConnectivityService = modelRelationshipsConnectivityService;
            _sectionAccessTablesFacade = sectionAccessTablesFacade;
        }

        /// <summary>
        /// Получение значений для фильтра
        /// </summary>
        /// <param name="filterOptionsInputPaginator">Пэйджинатор</param>
        /// <param name="authStep">Шаг авторизации для внешних источников данных</param>
        /// <param name="cToken">Токен отмены</param>
        [HttpPost("filter-options")]
        [TicketUser]
        [ProducesResponseType(typeof(FilterResultPaginator), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.DataSetField, [AllowOperationType.Read])]
        [AccessesDescription(ResourceType.Application, [AllowOperationType.Read])]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetFilterOptions(
            FilterOptionsInputPaginator filterOptionsInputPaginator,
            int authStep,
            CancellationToken cToken)
        {
            // The whole POST flow is wrapped here. A TokenMissingException that asks for a
            // redirect sends the client off to obtain an external-service token. Any other
            // exception is recorded on the trace logger and returned as a 500 carrying its
            // message.
            try
            {
                // подготовка контекста приложения
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Initializing application data container"))
                {
                    // Must finish before the container's Application, DataSetFields and
                    // SectionAccessTables are read below.
                    await _applicationDataContainer.InitializeAsync(
                        filterOptionsInputPaginator.FilterOptionsInput.ApplicationId, cToken);
                }

                // Null when initialization found no application; its Value is read only after this
                // test.
                var application = _applicationDataContainer.Application;

                if (application == null)
                {
                    // 404
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["ApplicationIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                // Caller's user token from the request headers; it is used later to resolve the
                // current user when no ticket is present.
                string evvivioAuthHeader = Request.Headers.GetUserToken();

                // A field that belongs to none of the application's dataset fields is not treated
                // as a failure. The response is 200 with zero options, the caller's page and
                // search echoed back and one localized error, so the filter shows empty.
                if (!_applicationDataContainer.DataSetFields.Select(f => f.Id)
                        .Contains(filterOptionsInputPaginator.FilterOptionsInput.FieldId))
                {
                    // Число вариантов = 0
                    return Ok(new FilterResultPaginator
                    {
                        TotalCount = 0,
                        Pager = new Pager {
                            CurrentPage = filterOptionsInputPaginator.Pager.CurrentPage,
                            CountOnPage = filterOptionsInputPaginator.Pager.CountOnPage
                        },
                        SearchText = filterOptionsInputPaginator.SearchText,
                        Options = new List<FilterResult>(),
                        Errors = new List<string>
                        {
                            _localizerShared["FilterFieldNotInModel"].Value
                        },
                        FromCache = null,
                        IsEnabledByCondition = false,
                    });
                }

                // Fetches the field itself, whose dataset id and ETL table type the access check
                // uses and which is passed to the RLS lookups.
                var field = _applicationDataContainer.DataSetFields.FirstOrDefault(f =>
                    f.Id == filterOptionsInputPaginator.FilterOptionsInput.FieldId);

                if (field == default)
                {
                    // 404 when no field with the requested id is found.
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["DataSetFieldIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                // Section access tables take priority over the restrictions service: when any
                // exist, RLS comes from them, otherwise from the application-level restrictions.
                var sectionAccessTablesPresent = false;
                var sectionAccessTables = _applicationDataContainer.SectionAccessTables;

                if (sectionAccessTables.Any())
                {
                    sectionAccessTablesPresent = true;
                }

                // Assigned on both branches below, so every path that goes on past this block has
                // it set.
                List<DataFilterGroup> rlsFilters;

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Checking rls and omit"))
                {
                    if (sectionAccessTablesPresent)
                    {
                        // Only the first table is passed to the facade, together with just the
                        // requested field, the current user and the application id.
                        var sectionTable = sectionAccessTables.First();
                        string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
                        var combinedRestrictionSnapshot =
                            await _sectionAccessTablesFacade.GetDashboardRestrictionsForUserAsync(
                                sectionTable,
                                new List<DataSetFieldDTO>(1) {field},
                                currentUserId,
                                application.Value.Id,
                                cToken);

                        // AccessDenied gives 403 and Error gives 500. Any other status continues
                        // with the snapshot's RlsFilters.
                        if (combinedRestrictionSnapshot.Status == SectionAccessResultStatus.AccessDenied)
                        {
                            return ResponseHelper.ErrorResponse(
                                _localizerShared["AccessDenied"].ToString(),
                                StatusCodes.Status403Forbidden);
                        }

                        if (combinedRestrictionSnapshot.Status == SectionAccessResultStatus.Error)
                        {
                            // The snapshot's message is preferred; when it is null, the message of
                            // its exception is used instead.
                            return ResponseHelper.ErrorResponse(
                                combinedRestrictionSnapshot.Message ?? combinedRestrictionSnapshot.Exception?.Message,
                                StatusCodes.Status500InternalServerError);
                        }

                        rlsFilters = combinedRestrictionSnapshot.Result.RlsFilters;
                    }
                    else
                    {
                        // Without section access tables, an omit on the requested field denies the
                        // request with 403 before any RLS is fetched.
                        if (await _restrictionsService.UserHasOmitsOnFieldsAsync(
                                new List<DataSetFieldDTO> {field},
                                application.Value.ExternalId,
                                cToken))
                        {
                            return ResponseHelper.ErrorResponse(
                                _localizerShared["AccessDenied"].ToString(),
                                StatusCodes.Status403Forbidden);
                        }

                        // RLS filter groups for the current user, looked up by the application's
                        // ExternalId and passed unchanged to the query service.
                        rlsFilters = await _restrictionsService.GetApplicationRlsForCurrentUserAsync(
                            application.Value.ExternalId, cToken);
                    }
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Checking accesses"))
                {
                    // With a ticket, only Application Read is checked against that ticket; dataset
                    // access is not checked on this branch.
                    if (_ticketUserProvider.TryGetUserTicket(out string? ticket))
                    {
                        if (!await _ticketUserAccessChecker.CheckByTicketAsync(
                                ResourceType.Application,
                                application.Value.Id,
                                AllowOperationType.Read,
                                ticket,
                                cToken))
                        {
                            return ResponseHelper.ErrorResponse(
                                _localizerShared["AccessDenied"].ToString(),
                                StatusCodes.Status403Forbidden);
                        }
                    }
                    else
                    {
                        // Проверка доступа пользователя к вырезке и дашборду
                        var currentUserId = await _usersService.GetCurrentUserIdAsync(
                            evvivioAuthHeader,
                            cToken);

                        // Both checks are awaited before the decision, and either one failing
                        // yields 403. The user is resolved from the header token read earlier.
                        var isDataSetAccessible = await IsDataSetAccessibleAsync(
                            field.DataSetId,
                            field.EtlTableType,
                            currentUserId,
                            cToken);

                        var hasAccessToApplication = await _accessCheckerFacade
                            .WithUser(currentUserId)
                            .CheckAsync<Application, int>(
                                application.Value.Id,
                                AllowOperationType.Read,
                                cToken);

                        if (!isDataSetAccessible || !hasAccessToApplication)
                        {
                            return ResponseHelper.ErrorResponse(
                                _localizerShared["AccessDenied"].ToString(),
                                StatusCodes.Status403Forbidden);
                        }
                    }
                }

                List<DataFilterGroup> dataFilterGroups;
                List<DataFilterGroup> origDataFilterGroups;

                // Builds two filter-group lists. dataFilterGroups is pruned for model
                // connectivity, while origDataFilterGroups comes from a copy taken before pruning.
                // Both go to the query service.
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Preparing data"))
                {
                    List<List<DataConfigItem>>? origFiltersDataConfigItem;
                    if (filterOptionsInputPaginator.FilterOptionsInput.DataFilters is { Count: > 0 })
                    {
                        // Empty inner groups are removed in place from the request, so they never
                        // become filter groups. The pattern test skips this when DataFilters is
                        // null or has no groups.
                        filterOptionsInputPaginator.FilterOptionsInput.DataFilters.RemoveAll(filter => !filter.Any());
                    }

                    // The deep copy is taken after empty groups are removed but before
                    // connectivity pruning, so later reassignment of DataFilters leaves the
                    // original groups intact. Example: groups [A] and [B], where B's dataset is
                    // not connected, leave dataFilterGroups with [A] and origDataFilterGroups with
                    // [A] and [B].
                    origFiltersDataConfigItem =
                        filterOptionsInputPaginator.FilterOptionsInput.DataFilters.DeepCopy();

                    if (filterOptionsInputPaginator.FilterOptionsInput.DataFilters is { Count: > 0 })
                    {
                        // Collects the target field id plus every field id referenced by any
                        // filter item; duplicates are kept.
                        var allDataFilterFieldIds = new List<int>
                        {
                            filterOptionsInputPaginator.FilterOptionsInput.FieldId
                        };

                        allDataFilterFieldIds.AddRange(filterOptionsInputPaginator.FilterOptionsInput
                            .DataFilters
                            .SelectMany(x => x)
                            .Select(x => x.Properties.Id));

                        // The result is keyed by dataset id with a boolean per dataset, as the
                        // TryGetValue lookups below read it. The target field id is passed
                        // separately as the second argument.
                        var connectivityByDataSet = await _modelRelationshipsConnectivityService
                            .GetDataSetConnectivityForUserAsync(
                                allDataFilterFieldIds,
                                filterOptionsInputPaginator.FilterOptionsInput.FieldId,
                                cToken);

                        // When every dataset reports true, the request's filters are used
                        // unchanged; each group is re-checked only otherwise.
                        if (!connectivityByDataSet.All(check => check.Value))
                        {
                            // Maps each referenced field id to its dataset id, using only the
                            // fields the container knows.
                            var fieldIdToDataSetId = _applicationDataContainer.DataSetFields
                                .Where(f => allDataFilterFieldIds.Contains(f.Id))
                                .ToDictionary(f => f.Id, f => f.DataSetId);

                            // The loop walks a shallow copy of the outer list. Kept groups are the
                            // same inner list objects, collected into a fresh list that then
                            // replaces DataFilters.
                            var dataFiltersCopy = new List<List<DataConfigItem>>(
                                filterOptionsInputPaginator.FilterOptionsInput.DataFilters);

                            var dataFilters = new List<List<DataConfigItem>>();

                            foreach (var filter in dataFiltersCopy)
                            {
                                var allFilterFieldIds = new List<int>(1)
                                {
                                    filterOptionsInputPaginator.FilterOptionsInput.FieldId
                                };

                                allFilterFieldIds.AddRange(filter.Select(x => x.Properties.Id));

                                // A group survives only if the target field and every field in it
                                // resolve to a dataset whose connectivity is true. A field missing
                                // from the container, or a dataset missing from the connectivity
                                // result, drops the whole group. Example: target on dataset 1
                                // (true) and a group with fields on datasets 1 and 2, where 2 is
                                // false: the group is dropped.
                                var filterConnectivityValid = allFilterFieldIds.TrueForAll(fieldId =>
                                    fieldIdToDataSetId.TryGetValue(fieldId, out var fieldDataSetId) &&
                                    connectivityByDataSet.TryGetValue(fieldDataSetId, out var isConnectivityValid) &&
                                    isConnectivityValid);

                                if (filterConnectivityValid)
                                {
                                    dataFilters.Add(filter);
                                }
                            }

                            filterOptionsInputPaginator.FilterOptionsInput.DataFilters = dataFilters;
                        }
                    }

                    // Built from DataFilters as it stands now, which after pruning holds only the
                    // connected groups.
                    dataFilterGroups = new List<DataFilterGroup>(
                        filterOptionsInputPaginator.FilterOptionsInput.DataFilters.Count);

                    foreach (var filter in filterOptionsInputPaginator.FilterOptionsInput.DataFilters)
                    {
                        // Count is read before Add, so the helper receives the group's zero-based
                        // position: 0 for the first group, 1 for the second, and so on.
                        dataFilterGroups.Add(new DataFilterGroup
                        {
                            DataFilters = filter,
                            JoinType = JoinTypeHelper.FromFiltersCountAnd(dataFilterGroups.Count)
                        });
                    }

                    // Sized and filled from the unpruned copy, so it can hold more groups than
                    // dataFilterGroups.
                    origDataFilterGroups = new List<DataFilterGroup>(origFiltersDataConfigItem.Count);

                    foreach (var filter in origFiltersDataConfigItem)
                    {
                        // Applies the same positional join-type rule to the unpruned groups.
                        origDataFilterGroups.Add(new DataFilterGroup
                        {
                            DataFilters = filter,
                            JoinType = JoinTypeHelper.FromFiltersCountAnd(origDataFilterGroups.Count)
                        });
                    }

                    // Replaces the paginator's flat data config with its prepared form, which the
                    // query service then reads from the paginator.
                    filterOptionsInputPaginator.FlatDataConfig =
                        _dataConfigService.PrepareFlatDataConfigs(filterOptionsInputPaginator.FlatDataConfig);

                    // Variable overrides default to an empty collection when the request sends
                    // none.
                    DataConfigAdditional dataConfigAdditional = new DataConfigAdditional
                    {
                        VariableOverrides = filterOptionsInputPaginator.FilterOptionsInput.VariableOverrides ?? new()
                    };
                    // Only sort items of formula type are prepared; each is processed in place
                    // with the overrides and the application id.
                    foreach (var sortItem in filterOptionsInputPaginator.FilterOptionsInput.DataSort.Where(w =>
                                 w.Properties.Type == ConfigValueType.formula))
                    {
                        _formulasService.PrepareFormulaDataConfigItem(sortItem, dataConfigAdditional, application.Value.Id);
                    }
                }

                // The paginator carries the field, paging, search, sort and flat config; filter
                // groups and RLS are passed alongside it.
                var result = await _queryDataService.GetDistinctTableValuesByFieldId(
                    application.Value.Id,
                    filterOptionsInputPaginator,
                    dataFilterGroups,
                    origDataFilterGroups,
                    rlsFilters,
                    cToken);

                // Success gives 200 JSON, Exception gives a status chosen by the exception type,
                // and Aborted or any other status gives 404.
                switch (result.Status)
                {
                    case StatusOperation.Success:
                        var response = result.Result;

                        var paginator = new FilterResultPaginator
                        {
                            Options = response.FilterResults,
                            FromCache = response.FromCache,
                            IsEnabledByCondition = response.IsEnabledByCondition,
                            FilteredValues = response.FilteredValues
                        };

                        // SearchText is echoed only when it is non-empty; otherwise the property
                        // keeps its default.
                        if (!string.IsNullOrEmpty(filterOptionsInputPaginator.SearchText))
                        {
                            paginator.SearchText = filterOptionsInputPaginator.SearchText;
                        }

                        // Whole-field totals and the request's pager are filled only when the
                        // query returned total counts; without them, Pager stays unset.
                        if (response.TotalItemCount is not null)
                        {
                            paginator.AllTotalCount = response.TotalItemCount.Count;
                            paginator.AllSelectedCount = response.TotalItemCount.SelectedCount;
                            paginator.AllPossibleCount = response.TotalItemCount.PossibleCount;
                            paginator.Pager = filterOptionsInputPaginator.Pager;
                        }

                        // Counts for the items that match the current search, left unset when the
                        // result carries no found count.
                        if (response.FoundItemCount is not null)
                        {
                            paginator.TotalCount = response.FoundItemCount.Count;
                            paginator.SelectedCount = response.FoundItemCount.SelectedCount;
                            paginator.PossibleCount = response.FoundItemCount.PossibleCount;
                            paginator.ImpossibleCount = response.FoundItemCount.ImpossibleCount;
                        }

                        return new JsonResult(paginator);
                    case StatusOperation.Exception:
                        // Recorded on the trace logger because the exception is turned into a
                        // response rather than rethrown.
                        _traceEventsLogger.Exception = result.Exception;
                        // A ClickHouse server error with code 241 gives 502, while other
                        // ClickHouse server errors and HttpRequestException give 500 with their
                        // message. Any other exception type gives 200 with an empty option list, a
                        // zero count and the caller's paging echoed back.
                        return result.Exception switch
                        {
                            ClickHouseServerException ex => ex.ErrorCode == 241
                                ? ResponseHelper.ErrorResponse(ex.Message,
                                    StatusCodes.Status502BadGateway)
                                : ResponseHelper.ErrorResponse(ex.Message,
                                    StatusCodes.Status500InternalServerError),
                            HttpRequestException ex => ResponseHelper.ErrorResponse(ex.Message,
                                StatusCodes.Status500InternalServerError),
                            _ => Ok(new FilterResultPaginator
                            {
                                TotalCount = 0,
                                Pager = new Pager
                                {
                                    CurrentPage = filterOptionsInputPaginator.Pager.CurrentPage,
                                    CountOnPage = filterOptionsInputPaginator.Pager.CountOnPage
                                },
                                SearchText = filterOptionsInputPaginator.SearchText,
                                Options = new List<FilterResult>(),
                                FromCache = null,
                                IsEnabledByCondition = false,
                            })
                        };
                    case StatusOperation.Aborted:
                    default:
                        // This 404 body is an anonymous object with an Error property rather than
                        // the ErrorResponse type.
                        return new JsonResult(new { Error = _localizerShared["NotFound"].ToString() })
                        {
                            StatusCode = StatusCodes.Status404NotFound
                        };
                }
            }
            catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // RedirectPreserveMethod keeps the POST method and body, so the client can replay
                // the same request once the token endpoint calls back to this route. The memory
                // key taken from the exception is passed along.
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/filter-options&memoryKey={ex.MemoryKey}");
            }
            catch (Exception ex)
            {
                // A TokenMissingException whose action is not Redirect also ends up here, failing
                // the exception filter above and giving a 500.
                _traceEventsLogger.Exception = ex;
                _logger.LogError(ex, "Необработанное исключение при обработке filter-options");
                return ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Returns true for a dataset the user may read, as the access checker decides.
        /// </summary>
        private async Task<bool> IsDataSetAccessibleAsync(
            int targetDataSetId,
            EtlTableType targetEtlTableType,
            string userId,
            CancellationToken cToken)
        {
            // No current EtlTableType marks RLS tables (section access tables are not ETL tables),
            // so every dataset goes through the access checker.
            bool isDataSetAccessible = false;
            if (!isDataSetAccessible)
            {
                // Checks DataSet Read for the given userId, and that result is what the method
                // returns.
                isDataSetAccessible = await _accessCheckerFacade
                    .WithUser(userId)
                    .CheckAsync<DataSet, int>(
                        targetDataSetId,
                        AllowOperationType.Read,
                        cToken);
            }

            return isDataSetAccessible;
        }


        /// <summary>
        /// Получение значений для фильтра
        /// </summary>
        /// <param name="field_id">Идентификатор поля</param>
        /// <param name="application_id">Идентификатор приложения (внешний)</param>
        /// <param name="cToken">Токен отмены</param>
        [HttpGet("filter-options")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(FilterOptions), 200)]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.DataSetField, [AllowOperationType.Read])]
        [AccessesDescription(ResourceType.Application, [AllowOperationType.Read])]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDictinctTableValuesByFieldId(int field_id, Guid application_id,
            CancellationToken cToken)
        {
            // Проверка доступа пользователя к вырезке и дашборду
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

            // Looks the application up by its external Guid without tracking; the container is
            // then initialized with the internal id found.
            var application = await _db.Applications
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.ExternalId == application_id, cToken);

            if (application is null)
            {
                // This endpoint sets the status on Response and returns a JSON object with an
                // Error key instead of using ResponseHelper.
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(new {Error = _localizerShared["ApplicationIsNotFound"].ToString()});
            }

            await _applicationDataContainer.InitializeAsync(application.Id, cToken);

            // All container fields with the requested id, used as the field list for both RLS
            // paths.
            var fields = _applicationDataContainer.DataSetFields.Where(x => x.Id == field_id).ToArray();
            var sectionAccessTablesPresent = false;
            var sectionAccessTables = _applicationDataContainer.SectionAccessTables;

            if (sectionAccessTables.Any())
            {
                sectionAccessTablesPresent = true;
            }

            List<DataFilterGroup> rlsFilters;

            if (sectionAccessTablesPresent)
            {
                // As in the POST endpoint, only the first section access table is used, here with
                // every matching field.
                var sectionTable = sectionAccessTables.First();

                var combinedRestrictionSnapshot = await _sectionAccessTablesFacade.GetDashboardRestrictionsForUserAsync(
                    sectionTable,
                    fields.ToList(),
                    currentUserId,
                    application.Id,
                    cToken);

                if (combinedRestrictionSnapshot.Status == SectionAccessResultStatus.AccessDenied)
                {
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                }

                if (combinedRestrictionSnapshot.Status == SectionAccessResultStatus.Error)
                {
                    // The snapshot's message is preferred, falling back to the localized
                    // ErrorGettingRLS text rather than the exception message.
                    return ResponseHelper.ErrorResponse(
                        combinedRestrictionSnapshot.Message ?? _localizerShared["ErrorGettingRLS"].ToString(),
                        StatusCodes.Status500InternalServerError);
                }

                rlsFilters = combinedRestrictionSnapshot.Result.RlsFilters;
            }
            else
            {
                if (await _restrictionsService.UserHasOmitsOnFieldsAsync(
                        fields,
                        application.ExternalId,
                        cToken))
                {
                    // An omit on any of the matching fields denies the request with 403.
                    Response.StatusCode = StatusCodes.Status403Forbidden;
                    return new JsonResult(new {Error = _localizerShared["AccessDenied"].ToString()});
                }

                rlsFilters = await _restrictionsService
                    .GetApplicationRlsForCurrentUserAsync(
                        application.ExternalId,
                        cToken);
            }


            // The dataset of the first matching field is used for the access and membership checks
            // below.
            var dataSetId = fields.First().DataSetId;
            // hasDataAccess is true when a denial was found. It is first set from a failed DataSet
            // Read check and, only if that check passed, from a failed Application Read check.
            // Example: dataset allowed and application denied gives false, then true, so 403. Both
            // allowed gives false, and the request continues.
            var hasDataAccess = !await _accessCheckerFacade.CheckAsync<DataSet, int>(
                dataSetId,
                AllowOperationType.Read,
                cToken);
            if (!hasDataAccess)
            {
                hasDataAccess = !await _accessCheckerFacade.CheckAsync<Application, int>(
                    application.Id,
                    AllowOperationType.Read,
                    cToken);
            }

            // Without a denial, the field's dataset must still be linked to the application
            // through ApplicationDataSets. Otherwise the response is 200 with one localized error
            // and no options.
            if (hasDataAccess)
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new {Error = _localizerShared["AccessDenied"].ToString()});
            }
            else if (!(await _db.ApplicationDataSets
                .Where(s => s.ApplicationId == application.Id)
                .Select(s => s.DataSetId)
                .Distinct()
                .ToArrayAsync(cToken)).Contains(dataSetId))
            {
                return Ok(new FilterOptions
                {
                    Errors = new List<string>(1)
                    {
                        _localizerShared["FilterFieldNotInModel"].Value
                    }
                });
            }

            try
            {
                // Queries the field's distinct values under RLS alone, with no user data filters
                // in this call. The returned values are copied into the Options list.
                var targetDataWithoutFilter = await _queryDataService.GetDistinctTableValuesByFieldIdAsync(
                    field_id,
                    application.Id,
                    rlsFilters,
                    int.MaxValue,
                    0,
                    null,
                    true,
                    cToken);
                return Ok(new FilterOptions
                {
                    Options = new List<string>(targetDataWithoutFilter)
                });
            }
            // Обработка исключений от Postgres и ClickHouse
            catch (Exception ex) when (ex is PostgresException or ClickHouseServerException)
            {
                // Postgres and ClickHouse server errors give 400 with a localized prefix and the
                // exception message; other exceptions are not caught here.
                _traceEventsLogger.Exception = ex;
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return new JsonResult(new {Error = _localizerShared["DWHContextError"] + ": " + ex.Message});
            }
        }

        /// <summary>
        /// Получение возможных значений для фильтра из запроса
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <param name="cToken">Токен отмены</param>
        /// <exception cref="TokenMissingException"></exception>
        [HttpPost("filter-options/possible")]
        [TicketUser]
        [ProducesResponseType(typeof(FilterResultPaginator), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.DataSetField, [AllowOperationType.Read])]
        [AccessesDescription(ResourceType.Application, [AllowOperationType.Read])]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetPossibleFilterOptions(FilterOptionsPossibleRequest request,
            CancellationToken cToken)
        {
            // Only a TokenMissingException that asks for a redirect is caught; there is no general
            // catch, so other exceptions leave the method.
            try
            {
                // Проверка доступа пользователя к вырезке и дашборду
                var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

                // The Include chain loads the application's data sets and their parameters, so the
                // IsDirect test below reads loaded entities.
                var application = await _db.Applications
                    .AsNoTracking()
                    .Include(a => a.ApplicationDataSets)
                    .ThenInclude(ads => ads.DataSet)
                    .ThenInclude(ds => ds.Parameters)
                    .FirstOrDefaultAsync(a => a.ExternalId == request.ApplicationId, cToken);

                if (application is null)
                {
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["ApplicationIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                DataSource? dataSource;

                // A dataset whose IsDirect is false selects the DWH source. Otherwise the first
                // data source linked to the application in the database is taken.
                if (application.ApplicationDataSets.Any(dset => dset.DataSet.IsDirect is false))
                {
                    dataSource = await _dwhService.GetDwhReadAndWriteAsync(cToken);
                }
                else
                {
                    dataSource = await _db.ApplicationDataSources
                        .Where(ads => ads.ApplicationId == application.Id)
                        .Select(ads => ads.DataSource)
                        .FirstOrDefaultAsync(cToken);
                }

                // With no data source found, the response is 404 before the field is even
                // resolved.
                if (dataSource is null)
                {
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["DataSourceIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                var accessToken = Request.Headers
                    .FirstOrDefault(h => h.Key.ToLower().Equals("evvivio-auth"))
                    .Value;

                // The container is initialized only after the database checks, and before
                // DataSetFields is read.
                await _applicationDataContainer.InitializeAsync(application.Id, cToken);
                var field = _applicationDataContainer.DataSetFields.FirstOrDefault(f => f.Id == request.FieldId);

                if (field == default)
                {
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["DataSetFieldIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                }

                var sectionAccessTablesPresent = false;
                var sectionAccessTables = _applicationDataContainer.SectionAccessTables;

                if (sectionAccessTables.Any())
                {
                    sectionAccessTablesPresent = true;
                }

                List<DataFilterGroup> rlsFilters;

                // Same section access and omit sequence as the POST filter-options endpoint,
                // without trace scopes around it.
                if (sectionAccessTablesPresent)
                {
                    var sectionTable = sectionAccessTables.First();

                    var combinedRestrictionSnapshot =
                        await _sectionAccessTablesFacade.GetDashboardRestrictionsForUserAsync(
                            sectionTable,
                            new List<DataSetFieldDTO>(1) {field},
                            currentUserId,
                            application.Id,
                            cToken);

                    // AccessDenied gives 403; Error gives 500 with the snapshot message or its
                    // exception's message.
                    if (combinedRestrictionSnapshot.Status == SectionAccessResultStatus.AccessDenied)
                    {
                        return ResponseHelper.ErrorResponse(
                            _localizerShared["AccessDenied"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }

                    if (combinedRestrictionSnapshot.Status == SectionAccessResultStatus.Error)
                    {
                        return ResponseHelper.ErrorResponse(
                            combinedRestrictionSnapshot.Message ?? combinedRestrictionSnapshot.Exception?.Message,
                            StatusCodes.Status500InternalServerError);
                    }

                    rlsFilters = combinedRestrictionSnapshot.Result.RlsFilters;
                }
                else

                {
                    if (await _restrictionsService.UserHasOmitsOnFieldsAsync(
                            new List<DataSetFieldDTO> {field},
                            application.ExternalId,
                            cToken))
                    {
                        return ResponseHelper.ErrorResponse(
                            _localizerShared["AccessDenied"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }

                    rlsFilters = await _restrictionsService.GetApplicationRlsForCurrentUserAsync(application.ExternalId,
                        cToken);
                }

                // With a ticket, only Application Read is checked against it, as in the other POST
                // endpoint.
                if (_ticketUserProvider.TryGetUserTicket(out var ticket))
                {
                    if (!await _ticketUserAccessChecker.CheckByTicketAsync(
                            ResourceType.Application,
                            application.Id,
                            AllowOperationType.Read,
                            ticket,
                            cToken))
                    {
                        return ResponseHelper.ErrorResponse(
                            _localizerShared["AccessDenied"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }
                }
                else
                {
                    // The dataset check is bound to currentUserId through
                    // IsDataSetAccessibleAsync.
                    var isDataSetAccessible = await IsDataSetAccessibleAsync(
                        field.DataSetId,
                        field.EtlTableType,
                        currentUserId,
                        cToken);

                    // The application Read check goes through the checker directly, without
                    // WithUser.
                    var hasAccessToApplication = await _accessCheckerFacade
                        .CheckAsync<Application, int>(
                            application.Id,
                            AllowOperationType.Read,
                            cToken);

                    // Either check failing gives 403.
                    if (!isDataSetAccessible || !hasAccessToApplication)
                    {
                        return ResponseHelper.ErrorResponse(
                            _localizerShared["AccessDenied"].ToString(),
                            StatusCodes.Status403Forbidden);
                    }
                }

                // Passes the field, the request's Options and RLS to the query service; the result
                // is wrapped in the Data property of the response.
                var possibleFilterResults = await _queryDataService.GetPossibleFilterValuesAsync(
                    application.Id,
                    field.Id,
                    request.Options,
                    rlsFilters,
                    cToken);

                return new JsonResult(new FilterOptionsPossibleResponse {Data = possibleFilterResults});
            }
            catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callback link points back to this possible endpoint, so the replayed request
                // lands here again.
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/filter-options/possible&memoryKey={ex.MemoryKey}");
            }
        }
    }
}
