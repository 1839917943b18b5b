/*
 * Serves filter option lists for a dashboard application: the distinct values of one dataset
 * field, optionally narrowed by the user's other filter selections, row-level restrictions, search
 * text and paging. Each endpoint loads the application by its external id and resolves the field
 * through IApplicationDataContainer, which is initialized for that application before
 * DataSetFields is read. It then checks field omissions and read access, and builds row-level
 * filter groups. Those groups come from the section access table service when its GetAsync reports
 * Ok for the application, and from the restrictions service otherwise. The value queries
 * themselves go to IQueryDataService, and this controller maps their results and exceptions to
 * HTTP responses.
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
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Helpers.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Swagger;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.FilterOptions;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.ApiControllers.DataSets.DataSetsDashboard;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.ApiControllers
{
	/// <summary>
	/// Every action needs a Bearer-authenticated caller whose token passes the blocked-token check;
	/// all routes sit under api/v0 and exchange JSON.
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
		/// Dependencies are assigned once in the constructor. _applicationDataContainer is
		/// stateful: each action calls InitializeAsync with the application id before reading
		/// DataSetFields.
		/// </summary>
		private readonly ZaldeTecDatabaseContext _db;
		private readonly IQueryDataService _queryDataService;
		private readonly IUsersService _usersService;
		private readonly IStringLocalizer<SharedResource> _localizerShared;
		private readonly IRestrictionsService _restrictionsService;
		private readonly ILogger<DataSetsApiController> _logger;
		private readonly ResourceServiceProxy _resourceService;
		private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
		private readonly ITicketUserAccessChecker _ticketUserAccessChecker;
		private readonly ITicketUserProvider _ticketUserProvider;
		private readonly IApplicationDataContainer _applicationDataContainer;
		private readonly IDataConfigService _dataConfigService;
		private readonly IDwhService _dwhService;
		private readonly ISectionAccessTablesService _sectionAccessTablesService;

		public FilterOptionsApiController(
		   ZaldeTecDatabaseContext db,
		   IQueryDataService queryDataService,
		   IUsersService usersService,
		   ResourceServiceProxy resourceService,
		   IStringLocalizer<SharedResource> localizerShared,
		   IRestrictionsService restrictionsService,
		   ILogger<DataSetsApiController> logger,
		   ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
		   ITicketUserAccessChecker ticketUserAccessChecker,
		   ITicketUserProvider ticketUserProvider,
		   IApplicationDataContainer applicationDataContainer,
		   IDataConfigService dataConfigService,
		   IDwhService dwhService,
		   ISectionAccessTablesService sectionAccessTablesService)
		{
			_db = db;
			_queryDataService = queryDataService;
			_usersService = usersService;
			_resourceService = resourceService;
			_localizerShared = localizerShared;
			_restrictionsService = restrictionsService;
			_logger = logger;
			_traceEventsLogger = traceEventsLogger;
			_ticketUserAccessChecker = ticketUserAccessChecker;
			_ticketUserProvider = ticketUserProvider;
			_applicationDataContainer = applicationDataContainer;
			_dataConfigService = dataConfigService;
			_dwhService = dwhService;
			_sectionAccessTablesService = sectionAccessTablesService;
		}

		/// <summary>
		/// Paged endpoint: returns one page of a field's options with counts, after pruning filter
		/// groups that cannot be connected to the selected field.
		/// </summary>
		[HttpPost("filter-options")]
		[TicketUser]
		[ProducesResponseType(typeof(FilterResultPaginator), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		[ProducesResponseType(typeof(ErrorResponse), 404)]
		[TraceEventsCollecting]
		[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
		[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> GetFilterOptions(FilterOptionsInputPaginator filterOptionsInputPaginator, int authStep, CancellationToken cToken)
		{
			// TokenMissingException with a Redirect action becomes a redirect; any other exception
			// becomes a 500 carrying the exception message.
			try
			{
				// Dataset fields and parameters are eagerly loaded because the checks below read
				// DataSet.IsDirect and DataSet.Fields from this graph without further queries.
				Application application = await _db.Applications
					.Include(a => a.ApplicationDataSets).ThenInclude(ads => ads.DataSet).ThenInclude(s => s.Parameters)
					.Include(a => a.ApplicationDataSets).ThenInclude(ads => ads.DataSet).ThenInclude(ds => ds.Fields)
					.AsNoTracking()
					.FirstOrDefaultAsync(a => a.ExternalId == filterOptionsInputPaginator.FilterOptionsInput.ApplicationId, cToken);
				if (application is null)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), 404);
				}

				// If any linked dataset is not direct, the warehouse source from IDwhService is
				// used; otherwise the first data source linked to the application. Example:
				// datasets with IsDirect true and false give the warehouse source; all true gives
				// the linked source. A null result gives 404.
				DataSource dataSource = (application.ApplicationDataSets
					.Any(dset => dset.DataSet.IsDirect == false))
						? await _dwhService.GetDwhReadAndWriteAsync(cToken)
						: await _db.ApplicationDataSources
							.Where(ads => ads.ApplicationId == application.Id).Select(ads => ads.DataSource)
							.AsNoTracking()
							.FirstOrDefaultAsync(cToken);
				if (dataSource is null)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["DataSourceIsNotFound"].ToString(), 404);
				}

				// Header keys are lower-cased before comparison, so any casing of evvivio-auth
				// matches. When the header is absent, FirstOrDefault yields the default pair and
				// the cast produces a null string.
				KeyValuePair<String, Microsoft.Extensions.Primitives.StringValues> evvivioAuthPair =
					Request.Headers.FirstOrDefault(h => h.Key.ToLower().Equals("evvivio-auth"));
				string evvivioAuthHeader = (string)evvivioAuthPair.Value;

				//Проверка доступа к полям таблицы из дашборда
				if (application.ApplicationDataSets.Any(dset => dset.Application.ExternalId == filterOptionsInputPaginator.FilterOptionsInput.ApplicationId && dset.DataSet.Fields.Select(f => f.Id).Any(fId => fId == filterOptionsInputPaginator.FilterOptionsInput.FieldId)) == false)
				{
					return Ok(new FilterResultPaginator
					{
						TotalCount = 0,
						Pager = new Pager
						{
							CurrentPage = filterOptionsInputPaginator.Pager.CurrentPage,
							CountOnPage = filterOptionsInputPaginator.Pager.CountOnPage,
						},
						SearchText = filterOptionsInputPaginator.SearchText,
						Options = new(),
						FromCache = null,
						IsEnabledByCondition = false,
						Errors = new string[] { _localizerShared["SpecifiedFieldsCouldNotBeConnected"].Value }.ToList()
					});
				}

				// Must run before DataSetFields is read on the next line, since the container is
				// loaded for this application id.
				await _applicationDataContainer.InitializeAsync(application.Id, cToken);

				DataSetFieldDTO? field = _applicationDataContainer.DataSetFields.FirstOrDefault(f => f.Id == filterOptionsInputPaginator.FilterOptionsInput.FieldId);
				// A field id the container does not know gives 404.
				if (field == default(DataSetFieldDTO))
				{
					return ResponseHelper.ErrorResponse(_localizerShared["DataSetFieldIsNotFound"].ToString(), 404);
				}

				bool isSectionAccessTable = false;

				// Any status other than Ok, failures included, selects the restrictions service
				// for both the omit check and the row-level filters below.
				if ((await _sectionAccessTablesService.GetAsync(application.Id, cToken)).Status == StatusOperation.Ok)
				{
					isSectionAccessTable = true;
				}

				//Проверка доступа к полям в RLS
				if (isSectionAccessTable)
				{
					// The field is wrapped in a one-element array because the service checks a set
					// of fields. A failed lookup gives 500 with the service message; a true result
					// means the field is omitted for this user and gives 403.
					OperationResult<bool> omitsOperation
						= await _sectionAccessTablesService.UserHasOmitsOnFieldsAsync(
							await _usersService.GetCurrentUserIdAsync(cToken),
							new DataSetFieldDTO[] { field },
							application.Id,
							cToken);

					if (omitsOperation.Status != StatusOperation.Ok)
					{
						return ResponseHelper.ErrorResponse(omitsOperation.Message, 500);
					}

					if (omitsOperation.Result == true)
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}
				else
				{
					if (await _restrictionsService.UserHasOmitsOnFieldsAsync(new DataSetFieldDTO[] { field }, application.ExternalId, cToken))
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}

				// With a ticket present, only application read access is checked against that
				// ticket. Without one, the user id is resolved from the evvivio-auth header, and
				// both dataset and application read access are required.
				if (_ticketUserProvider.TryGetUserTicket(out string ticket))
				{
					if (!await _ticketUserAccessChecker.CheckByTicketAsync<int>(
						resourceType: ResourceType.Application,
						resource: application.Id,
						allowOperationType: ZaldeTecOperations.Read.AllowOperationType,
						ticket: ticket,
						cToken: cToken))
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}
				else
				{
					string userId = await _usersService.GetCurrentUserIdAsync(
						evvivioAuthHeader: evvivioAuthHeader,
						cToken: cToken);
					bool isDataSetAccessible = await IsDataSetAccessibleAsync(field.DataSetId, field.EtlTableType, userId, cToken);
					bool isApplicationAccessible = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read, cToken);

					if ((!isDataSetAccessible)
						|| !isApplicationAccessible)
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}

				List<DataFilterGroup> dataFilterGroups;

				//Очищаем условия фильтрации от пустых условий
				if ((filterOptionsInputPaginator.FilterOptionsInput.DataFilters is not null) && (filterOptionsInputPaginator.FilterOptionsInput.DataFilters.Count > 0))
				{
					// Empty groups are removed in place. Example: [[], [a], []] becomes [[a]], so
					// no empty filter group is built later.
					filterOptionsInputPaginator.FilterOptionsInput.DataFilters
						.RemoveAll((filter) => filter.Any() == false);
				}

				// The deep copy is taken after empty groups are removed but before the
				// connectivity pruning below. The backup therefore keeps every non-empty group the
				// caller sent, and it later builds criteriaWithoutCircle.
				List<List<DataConfigItem>> dataFilterBackup = filterOptionsInputPaginator.FilterOptionsInput.DataFilters.DeepCopy();

				//Очищаем условия фильтрации, которые не достижимы с поля, выбранного для фильтрации
				//Для каждого условия фильтрации проверяем доступность для фильтрации, если не доступен, то исключаем
				if ((filterOptionsInputPaginator.FilterOptionsInput.DataFilters is not null) && (filterOptionsInputPaginator.FilterOptionsInput.DataFilters.Count > 0))
				{
					// The selected field and all filtered fields are first checked together; only
					// if that whole set is not connected is each group tested alone with the
					// selected field. Example: FieldId 10 with groups [[5], [7, 8]] checks {10, 5,
					// 7, 8}; if that fails, {10, 5} and {10, 7, 8} are checked and only passing
					// groups stay.
					List<int> fieldIds = [filterOptionsInputPaginator.FilterOptionsInput.FieldId, ..filterOptionsInputPaginator.FilterOptionsInput.DataFilters.SelectMany(x => x).Select(x => x.Properties.Id)];
					if (!_dataConfigService.CheckFieldsConnectivity(fieldIds))
					{
						List<List<DataConfigItem>> dataFilters = new(filterOptionsInputPaginator.FilterOptionsInput.DataFilters);
						List<List<DataConfigItem>> accessableFilters = [];
						foreach (List<DataConfigItem> inner in dataFilters)
						{
							fieldIds = new List<int> { filterOptionsInputPaginator.FilterOptionsInput.FieldId };
							fieldIds.AddRange(inner.Select(x => x.Properties.Id));
							if (_dataConfigService.CheckFieldsConnectivity(fieldIds))
							{
								accessableFilters.Add(inner);
							}
						}
						// The collected groups replace DataFilters, so if no group connects on its
						// own, DataFilters ends up empty and no criteria are built from it.
						filterOptionsInputPaginator.FilterOptionsInput.DataFilters = accessableFilters;
					}
				}

				//По таблице access
				if (isSectionAccessTable)
				{
					// Row-level groups are requested for this field only. ObjectNotFound is
					// treated as access denied (403); any other non-Ok status gives 500 with the
					// service message.
					OperationResult<List<DataFilterGroup>> rlsOperation = await _sectionAccessTablesService
						.GetApplicationRlsForUserAsync(
							await _usersService.GetCurrentUserIdAsync(cToken),
							application.Id,
							[field.Id],
							cToken);

					if (rlsOperation.Status == StatusOperation.ObjectNotFound)
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
					else if (rlsOperation.Status != StatusOperation.Ok)
					{
						return ResponseHelper.ErrorResponse(rlsOperation.Message, 500);
					}

					dataFilterGroups = rlsOperation.Result;
				}
				else
				{
					//Старый способ
					dataFilterGroups = await _restrictionsService
						.GetApplicationRlsForCurrentUserAsync(filterOptionsInputPaginator.FilterOptionsInput.ApplicationId, cToken);
				}

				// Each remaining group becomes a DataFilterGroup. The join type helper receives
				// the number of groups already added: 0 for the first, 1 for the second, and so
				// on.
				List<DataFilterGroup> criteria = new(filterOptionsInputPaginator.FilterOptionsInput.DataFilters.Count);
				foreach (var criterion in filterOptionsInputPaginator.FilterOptionsInput.DataFilters)
				{
					criteria.Add(new()
					{
						DataFilters = criterion,
						JoinType = JoinTypeHelper.FromFiltersCountAnd(criteria.Count)
					});
				}

				// Built the same way from the unpruned backup, so both lists match group for group
				// when no pruning took place.
				List<DataFilterGroup> criteriaWithoutCircle = new(dataFilterBackup.Count);
				foreach (var criterion in dataFilterBackup)
				{
					criteriaWithoutCircle.Add(new()
					{
						DataFilters = criterion,
						JoinType = JoinTypeHelper.FromFiltersCountAnd(criteriaWithoutCircle.Count)
					});
				}

				/* В значениях граф инициализированы свойства Format и Source.
				 * Свойство Source может быть инициализировано неверно на 
				 * фронт-енде, которое возвращает назад у таблицы "условий" сортировку и граф.
				 * Присвоим свойство Source вручную для всех граф, где свойство Source не null. 
				 */
				filterOptionsInputPaginator.FlatDataConfig = _dataConfigService.PrepareFlatDataConfigs(filterOptionsInputPaginator.FlatDataConfig);
				

				/*Сделаем экземпляр пустой DCA, т.к. она обязательна для формулы, а получить ее здесь 
				 * негде и нечем */
				DataConfigAdditional variableDataConfig = new()
				{
					VariableOverrides = filterOptionsInputPaginator.FilterOptionsInput.VariableOverrides ?? new()
				};
				// Only sort entries whose value type is Condition get formula preparation. Each is
				// prepared against the same DataConfigAdditional, which carries the request's
				// variable overrides or an empty set when none were sent.
				var condititionFilters = filterOptionsInputPaginator.FilterOptionsInput.DataSort.Where(w => w.Properties.Type is ConfigValueType.Condition);
				foreach (var condititionFilter in condititionFilters)
				{
					_dataConfigService.PrepareFormulaDataConfigItem(condititionFilter, variableDataConfig, application.Id, checkAdditionalExist: true);
				}

				// The query service receives the pruned criteria, the unpruned backup and the
				// row-level groups; its status decides the response below.
				IOperationResult<FilterResultWithCount> optionsResult = await _queryDataService.GetDistinctTableValuesByFieldId(
					applicationId: application.Id,
					filterOptionsInputPaginator: filterOptionsInputPaginator,
					filterCriteria: criteria,
					filterCriteriaWithoutCircle: criteriaWithoutCircle,
					dataFilterGroups: dataFilterGroups,
					cToken: cToken);
				switch (optionsResult.Status)
				{
					// Counts are copied only from the parts the service filled. TotalItemCount
					// sets the All* counts and echoes the request pager; FoundItemCount sets the
					// counts for the current search. A missing part leaves those fields at their
					// defaults.
					case StatusOperation.Ok:
						{
							FilterResultWithCount filterResultWithCount = optionsResult.Result;
							FilterResultPaginator filterResultPaginator = new()
							{
								Options = filterResultWithCount.FilterResults,
								FromCache = filterResultWithCount.FromCache,
								IsEnabledByCondition = filterResultWithCount.IsEnabledByCondition,
								FilteredValues = filterResultWithCount.FilteredValues,
							};
							
							// Search text is echoed only when non-empty, so an empty string in the
							// request leaves the response's SearchText unset.
							if (!string.IsNullOrEmpty(filterOptionsInputPaginator.SearchText))
							{
								filterResultPaginator.SearchText = filterOptionsInputPaginator.SearchText;
							}

							if (filterResultWithCount.TotalItemCount is not null)
							{
								filterResultPaginator.AllTotalCount = filterResultWithCount.TotalItemCount.Count;
								filterResultPaginator.AllSelectedCount = filterResultWithCount.TotalItemCount.SelectedCount;
								filterResultPaginator.AllPossibleCount = filterResultWithCount.TotalItemCount.PossibleCount;

								filterResultPaginator.Pager = filterOptionsInputPaginator.Pager;
							}
							if (filterResultWithCount.FoundItemCount is not null)
							{
								filterResultPaginator.TotalCount = filterResultWithCount.FoundItemCount.Count;
								filterResultPaginator.SelectedCount = filterResultWithCount.FoundItemCount.SelectedCount;
								filterResultPaginator.PossibleCount = filterResultWithCount.FoundItemCount.PossibleCount;
								filterResultPaginator.ImpossibleCount = filterResultWithCount.FoundItemCount.ImpossibleCount;
							}

							return new JsonResult(filterResultPaginator);
						}
					case StatusOperation.Error:
						{
							// The exception is recorded for trace logging first. Then ClickHouse
							// server error code 241 maps to 502, other ClickHouse server errors
							// and HTTP request failures map to 500, and any other exception gives
							// a 200 empty page with no error list.
							_traceEventsLogger.Exception = optionsResult.Exception;
							IActionResult result = optionsResult.Exception switch {
								ClickHouseServerException clickHouseServerException => clickHouseServerException.ErrorCode == 241
									? ResponseHelper.ErrorResponse(clickHouseServerException.Message, 502)
									: ResponseHelper.ErrorResponse(clickHouseServerException.Message, 500),
								HttpRequestException httpRequestException => ResponseHelper.ErrorResponse(httpRequestException.Message, 500),
								_ => Ok(new FilterResultPaginator
								{
									TotalCount = 0,
									Pager = new Pager
									{
										CurrentPage = filterOptionsInputPaginator.Pager.CurrentPage,
										CountOnPage = filterOptionsInputPaginator.Pager.CountOnPage,
									},
									SearchText = filterOptionsInputPaginator.SearchText,
									Options = new(),
									FromCache = null,
									IsEnabledByCondition = false,
									Errors = null
								})
							};
							return result;
						}
					default:
						{
							// Any other status, such as not found, becomes 404 with a localized
							// message.
							return new JsonResult(new ErrorResponse(_localizerShared["NotFound"].ToString()))
							{
								StatusCode = 404
							};
						}
				}
			}
			catch (TokenMissingException exception)
				when (exception.Action == ActionReceiveToken.Redirect)
			{
				_logger.LogTrace("Redirect to get TGS for external service.");
				// Sends the client, method preserved, to the token-creation endpoint. The callback
				// link points back to this route, and the exception's memory key is passed along.
				return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/filter-options&memoryKey={exception.MemoryKey}");
			}
			catch (Exception ex)
			{
				_traceEventsLogger.Exception = ex;
				return ResponseHelper.ErrorResponse(ex.Message, 500);
			}
		}

		private async Task<bool> IsDataSetAccessibleAsync(
			int targetDataSetId,
			EtlTableType targetEtlTableType,
			string userId,
			CancellationToken cToken)
		{
			// Datasets of the User ETL table type count as readable without a resource check;
			// every other type needs dataset read access for the given user id.
			return targetEtlTableType == EtlTableType.User
				? true
				: await _resourceService.IsResourceAccessible(userId, ResourceType.DataSet, targetDataSetId.ToString(), ZaldeTecOperations.Read, cToken);
		}

		/// <summary>
		/// Returns all distinct values of one field, with no filters or paging taken from the
		/// request. Access is checked against the authenticated User principal, not a ticket or the
		/// evvivio-auth header, and RLS still applies.
		/// </summary>
		[HttpGet("filter-options")]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		[ProducesResponseType(typeof(ErrorResponse), 404)]
		[ProducesResponseType(typeof(SerializationTypes.FilterOptions), 200)]
		[TraceEventsCollecting]
		[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
		[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> GetDictinctTableValuesByFieldId(
			Int32 field_id,
			Guid application_id,
			CancellationToken cToken)
		{
			// Only the application row is loaded here; whether the field's dataset belongs to the
			// application is checked by a separate query further down.
			Application application = await _db
				.Applications
				.AsNoTracking()
				.FirstOrDefaultAsync(a => a.ExternalId == application_id, cToken);
			if (application is null)
			{
				Response.StatusCode = 404;
				return new JsonResult(new ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString()));
			}

			await _applicationDataContainer.InitializeAsync(application.Id, cToken);
			// Materialized once so the omit check, the emptiness check, First and the row-level
			// call all reuse the same result.
			IEnumerable<DataSetFieldDTO> fields = _applicationDataContainer.DataSetFields.Where(x => x.Id == field_id).ToArray();

			bool isSectionAccessTable = false;

			if ((await _sectionAccessTablesService.GetAsync(application.Id, cToken)).Status == StatusOperation.Ok)
			{
				isSectionAccessTable = true;
			}

			//Проверка доступа к полям в RLS
			if (isSectionAccessTable)
			{
				OperationResult<bool> omitsOperation
					= await _sectionAccessTablesService.UserHasOmitsOnFieldsAsync(
						await _usersService.GetCurrentUserIdAsync(cToken),
						fields,
						application.Id,
						cToken);

				if (omitsOperation.Status != StatusOperation.Ok)
				{
					// Unlike the POST endpoints, failures here return fixed localized messages
					// rather than the service message.
					return ResponseHelper.ErrorResponse(_localizerShared["ErrorGettingOmits"].ToString(), 500);
				}

				if (omitsOperation.Result == true)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
				}
			}
			else
			{
				if (await _restrictionsService.UserHasOmitsOnFieldsAsync(fields, application.ExternalId, cToken))
				{
					// The status is set on Response and the JsonResult has no status code of its
					// own, so the response keeps 403; the 404 and 400 paths in this method work
					// the same way.
					Response.StatusCode = 403;
					return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
				}
			}

			// An unknown field id yields 404 only at this point, after the omit checks have
			// already run with an empty field list.
			if (!fields.Any())
			{
				Response.StatusCode = 404;
				return new JsonResult(new ErrorResponse(_localizerShared["DataSetFieldIsNotFound"].ToString()));
			}

			// Read access is checked against the ClaimsPrincipal in User for both the field's
			// dataset and the application; either failing gives 403.
			int dataSetId = fields.First().DataSetId;
			if (
				(await _resourceService.IsResourceAccessible(
					User,
					ResourceType.DataSet,
					dataSetId.ToString(),
					ZaldeTecOperations.Read,
					cToken)) == false
				||
				(await _resourceService.IsResourceAccessible(
					User,
					ResourceType.Application,
					application.Id.ToString(),
					ZaldeTecOperations.Read,
					cToken)) == false)
			{
				Response.StatusCode = 403;
				return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
			}

			// Distinct dataset ids linked to the application are loaded and searched in memory. A
			// field from an unlinked dataset gives 200 with a localized error and no options.
			if ((await _db.ApplicationDataSets
					.Where(s => s.ApplicationId == application.Id)
					.Select(s => s.DataSetId)
					.Distinct()
					.ToArrayAsync(cToken))
				.Contains(dataSetId) == false)
			{
				return Ok(new SerializationTypes.FilterOptions
				{
					Errors = new() { _localizerShared["SpecifiedFieldsCouldNotBeConnected"].Value }
				});
			}

			List<DataFilterGroup> dataFilterGroups;

			if (isSectionAccessTable)
			{
				//Получение полного RLS-условия для текущего пользователя из RLS-таблицы
				OperationResult<List<DataFilterGroup>> rlsOperation = await _sectionAccessTablesService
					.GetApplicationRlsForUserAsync(
						await _usersService.GetCurrentUserIdAsync(cToken),
						application.Id, 
						fields.Select(x => x.Id),
						cToken);

				// Any non-Ok status, ObjectNotFound included, becomes 500 here, whereas the paged
				// endpoint maps ObjectNotFound to 403.
				if (rlsOperation.Status != StatusOperation.Ok)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["ErrorGettingRLS"].ToString(), 500);
				}

				dataFilterGroups = rlsOperation.Result;
			}
			else
			{
				dataFilterGroups = await _restrictionsService
					.GetApplicationRlsForCurrentUserAsync(application.ExternalId, cToken);
			}

			try
			{
				// The positional arguments Int32.MaxValue, 0, null and true are fixed. No search
				// text, paging or filter selection from the request reaches this call; only the
				// row-level groups narrow the values.
				var result = await _queryDataService.GetDistinctTableValuesByFieldIdAsync(
					field_id,
					application.Id,
					dataFilterGroups,
					Int32.MaxValue,
					0,
					null,
					true,
					cToken);
				return Ok(new SerializationTypes.FilterOptions
				{
					Options = new(result)
				});
			}
			catch (Exception ex) when (ex is PostgresException || ex is ClickHouseServerException)
			{
				// Only Postgres and ClickHouse server exceptions are caught. They become 400, with
				// the localized warehouse error prefixed to the database message; other exceptions
				// leave the action.
				_traceEventsLogger.Exception = ex;
				Response.StatusCode = 400;
				return new JsonResult(new ErrorResponse(_localizerShared["DWHContextError"].ToString() + ": " + ex.Message));
			}
		}

		/// <summary>
		/// Asks the query service for the target field's values given the selected values in
		/// request.Options. The field lookup, omit check, access check and row-level selection
		/// match the paged endpoint, but there is no dataset membership check, connectivity
		/// pruning, search or paging.
		/// </summary>
		[HttpPost("filter-options/possible")]
		[TicketUser]
		[ProducesResponseType(typeof(FilterResultPaginator), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 403)]
		[ProducesResponseType(typeof(ErrorResponse), 404)]
		[TraceEventsCollecting]
		[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
		[AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> GetPossibleFilterOptions(FilterOptionsPossibleRequest request, CancellationToken cToken)
		{
			try
			{
				// Only dataset parameters are included, since the field is resolved through the
				// application data container rather than DataSet.Fields.
				Application application = await _db.Applications
					.Include(a => a.ApplicationDataSets).ThenInclude(ads => ads.DataSet).ThenInclude(s => s.Parameters)
					.AsNoTracking()
					.FirstOrDefaultAsync(a => a.ExternalId == request.ApplicationId, cToken);
				if (application is null)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), 404);
				}
				// The same data source rule as the paged endpoint: the warehouse source when any
				// dataset is not direct, otherwise the application's linked source, with 404 when
				// none is found.
				DataSource dataSource = (application.ApplicationDataSets.Any(dset => dset.DataSet.IsDirect == false))
						? await _dwhService.GetDwhReadAndWriteAsync(cToken)
						: await _db.ApplicationDataSources
							.Where(ads => ads.ApplicationId == application.Id).Select(ads => ads.DataSource)
							.FirstOrDefaultAsync(cToken);
				if (dataSource is null)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["DataSourceIsNotFound"].ToString(), 404);
				}

				KeyValuePair<String, Microsoft.Extensions.Primitives.StringValues> evvivioAuthPair =
					Request.Headers.FirstOrDefault(h => h.Key.ToLower().Equals("evvivio-auth"));
				string evvivioAuthHeader = (string)evvivioAuthPair.Value;

				await _applicationDataContainer.InitializeAsync(application.Id, cToken);

				DataSetFieldDTO? field = _applicationDataContainer.DataSetFields.FirstOrDefault(f => f.Id == request.FieldId);
				if (field is null)
				{
					return ResponseHelper.ErrorResponse(_localizerShared["DataSetFieldIsNotFound"].ToString(), 404);
				}

				bool isSectionAccessTable = false;

				if ((await _sectionAccessTablesService.GetAsync(application.Id, cToken)).Status == StatusOperation.Ok)
				{
					isSectionAccessTable = true;
				}


				//Проверка доступа к полям в RLS
				if (isSectionAccessTable)
				{
					OperationResult<bool> omitsOperation
						= await _sectionAccessTablesService.UserHasOmitsOnFieldsAsync(
							await _usersService.GetCurrentUserIdAsync(cToken),
							new DataSetFieldDTO[] { field },
							application.Id,
							cToken);

					if (omitsOperation.Status != StatusOperation.Ok)
					{
						return ResponseHelper.ErrorResponse(omitsOperation.Message, 500);
					}

					if (omitsOperation.Result == true)
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}
				else
				{
					if (await _restrictionsService.UserHasOmitsOnFieldsAsync(new DataSetFieldDTO[] { field }, application.ExternalId, cToken))
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}

				if (_ticketUserProvider.TryGetUserTicket(out string ticket))
				{
					if (!await _ticketUserAccessChecker.CheckByTicketAsync<int>(
						resourceType: ResourceType.Application,
						resource: application.Id,
						allowOperationType: ZaldeTecOperations.Read.AllowOperationType,
						ticket: ticket,
						cToken: cToken))
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}
				else
				{
					string userId = await _usersService.GetCurrentUserIdAsync(
						evvivioAuthHeader: evvivioAuthHeader,
						cToken: cToken);
					bool isDataSetAccessible = await IsDataSetAccessibleAsync(field.DataSetId, field.EtlTableType, userId, cToken);
					bool isApplicationAccessible = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read, cToken);

					if ((!isDataSetAccessible)
						|| !isApplicationAccessible)
					{
						return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
					}
				}

				List<DataFilterGroup> dataFilterGroups;

				if (isSectionAccessTable)
				{
					//Получение полного RLS-условия для текущего пользователя из RLS-таблицы
					OperationResult<List<DataFilterGroup>> rlsOperation = await _sectionAccessTablesService
						.GetApplicationRlsForUserAsync(
							await _usersService.GetCurrentUserIdAsync(cToken),
							application.Id,
							new[] { field.Id },
							cToken);

					// Any non-Ok row-level status gives 500 with the service message.
					if (rlsOperation.Status != StatusOperation.Ok)
					{
						return ResponseHelper.ErrorResponse(rlsOperation.Message, 500);
					}

					dataFilterGroups = rlsOperation.Result;
				}
				else
				{
					dataFilterGroups = await _restrictionsService
						.GetApplicationRlsForCurrentUserAsync(application.ExternalId, cToken);
				}


				// The result list is nullable and is passed through as Data without a further
				// check.
				List<string>? filterValues = await _queryDataService.GetPossibleFilterValuesAsync(
					applicationId: application.Id,
					targetFieldId: field.Id,
					selectedValues: request.Options,
					dataFilterGroups: dataFilterGroups,
					cToken: cToken
					);

				return new JsonResult(new FilterOptionsPossibleResponse
				{
					Data = filterValues
				});
			}
			catch (TokenMissingException exception)
				when (exception.Action == ActionReceiveToken.Redirect)
			{
				// Only the redirect case of TokenMissingException is caught. With no general catch
				// here, other exceptions leave the action, unlike the paged endpoint.
				_logger.LogTrace("Redirect to get TGS for external service.");
				return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/filter-options/possible&memoryKey={exception.MemoryKey}");
			}
		}
	}
}
