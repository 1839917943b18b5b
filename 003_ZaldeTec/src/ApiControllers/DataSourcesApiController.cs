/*
 * Exposes HTTP endpoints that list, read, create, edit and delete data sources, test connectivity,
 * and list tables or files for proposed or stored connection settings. Most actions run in the
 * same order: load the entity from the EF Core context, check access through the access-checker
 * facade or the resource service, then pass the type-specific work to a handler that the data-sets
 * service picks by data source type. Edits and deletions write an audit record on each failure
 * branch and on success, and they notify the resource mediator before the context changes are
 * saved. The connectivity and table probes read a raw JSON body and check the type id, the params
 * object and the required fields themselves before they call a handler.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl.Sourceable;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Every action needs a bearer token that also passes the blocked-token check. The route is
    /// api/v0/ followed by the ActionName, so names such as "datasource/{id}" carry route
    /// parameters. Three names are each shared by two actions that differ only by HTTP verb:
    /// "datasources", "datasource" and "datasource/{id}".
    /// </summary>
    [Authorize(AuthenticationSchemes = AuthenticationSchemes.Bearer)]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("DataSources API")]
    [ApiController]
    public sealed class DataSourcesApiController : ControllerBase
    {
        /// <summary>
        /// This controller's queries and the sub-dataset service built in the constructor share
        /// this one context instance, so entities tracked by either of them sit in the same change
        /// tracker.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataSetsService _dataSetsService;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IStringLocalizer<DataSourcesApiController> _localizer;
        private readonly IResourceService _resourceService;
        private readonly IAuditService _auditService;
        private readonly IDataSourceService _dataSourceService;
        /// <summary>
        /// Only GetFiles uses this repository, to fetch a single stored parameter row by source id
        /// and name.
        /// </summary>
        private readonly EfRepository<DataSourceParameter, int> _dataSourceParametersRepository;
        private readonly IResourceMediator _resourceMediator;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly ILogger<DataSourcesApiController> _logger;
        private readonly IDwhService _dwhService;
        private readonly ISubDatasetsService _subDatasetsService;

        /// <summary>
        /// The sequence service and the mapper are not kept in fields. They are accepted only so
        /// they can be passed into the sub-dataset service built below.
        /// </summary>
        public DataSourcesApiController(ZaldeTecDatabaseContext db, IDataSetsService dataSetsService, IStringLocalizer<DataSourcesApiController> localizer, 
            IResourceService resourceService, IAuditService auditService, IStringLocalizer<SharedResource> localizerShared, IDataSourceService dataSourceService, 
            EfRepository<DataSourceParameter, int> dataSourceParametersRepository, IResourceMediator resourceMediator, IAccessCheckerFacade accessCheckerFacade, 
            ILogger<DataSourcesApiController> logger, IDwhService dwhService, IZaldeTecContextSequenceService sequenceService, IMapper mapper)
        {
            _db = db;
            _dataSetsService = dataSetsService;
            _localizer = localizer;
            _resourceService = resourceService;
            _auditService = auditService;
            _localizerShared = localizerShared;
            _dataSourceService = dataSourceService;
            _dataSourceParametersRepository = dataSourceParametersRepository;
            _resourceMediator = resourceMediator;
            _accessCheckerFacade = accessCheckerFacade;
            _logger = logger;
            _dwhService = dwhService;
            // The sub-dataset service is built here instead of being injected. It is wired to this
            // controller's context, its data-sets service and its DWH service.
            _subDatasetsService = new SubDatasetsService(_db, new BasicSubDatasetLocatorService(_db, _dataSetsService, _dwhService), mapper, sequenceService);
        }

        /// <summary>
        /// Получение списка источников данных
        /// </summary>
        /// <remarks>
        /// В тексте ответа фактически используется <b>RootData</b> как массив данных<br />
        /// Строгая схема ответа:<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">DataBodyResponse(IEnumerable&lt;DataSourceViewModel&gt;):</span>
        /// <div class="schema-object">
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Model:</span>
        /// 		<span class="schema-element">IEnumerable&lt;<b>[<see cref="DataSourceViewModel">Схема DataSourceViewModel</see>]</b>&gt;</span>
        /// 	</div>
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Errors:</span>
        /// 		<span class="schema-element">IEnumerable&lt;string&gt;</span>
        /// 	</div>
        /// </div>
        /// </div>
        /// </remarks>
        /// <returns>Список источников данных и возможные сообщения об ошибках при обращении</returns>
        /// <response code="200">Данные загружены полностью, таблица сообщений пуста</response>
        /// <response code="400">Обнаружены ошибки при обработке запроса от источников данных. В data будет локализованный текст ошибки.</response>
        /// <response code="401">Учетные данные для авторизации некорректны.</response>
        [HttpGet]
        [ActionName("datasources")]
        [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), 200)]
        public async Task<IActionResult> GetAllDataSources(CancellationToken cToken)
        {
            // The access filter runs in the database on an untracked query. The rows are then
            // materialized and sorted in memory: sources of DWH category first, because descending
            // puts true before false, then the rest by name.
            var res = (await (await _accessCheckerFacade.AddAccessFilterAsync(_db.DataSources.AsNoTracking(), AllowOperationType.Read, cToken: cToken)).ToListAsync(cToken))
                .OrderByDescending(x => x.Category == Category.DWH)
                .ThenBy(x => x.Name)
                .ToList();

            // Each source becomes a view model that also carries the caller's access operations
            // string for that source.
            List<DataSourceViewModel> result = await GetDataSources(res, _resourceService, User);

            return Ok(result);
        }

        /// <summary>
        /// Получение списка источников данных внутреннего формата (кроме DWH-списков)
        /// </summary>
        /// <remarks>
        /// В тексте ответа фактически используется <b>RootData</b> как массив данных<br />
        /// Строгая схема ответа:<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">DataBodyResponse(IEnumerable&lt;DataSourceViewModel&gt;):</span>
        /// <div class="schema-object">
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Model:</span>
        /// 		<span class="schema-element">IEnumerable&lt;<b>[<see cref="DataSourceViewModel">Схема DataSourceViewModel</see>]</b>&gt;</span>
        /// 	</div>
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Errors:</span>
        /// 		<span class="schema-element">IEnumerable&lt;string&gt;</span>
        /// 	</div>
        /// </div>
        /// </div>
        /// </remarks>
        /// <returns>Список источников данных внутреннего формата и возможные сообщения об ошибках при обращении</returns>
        /// <response code="200">Данные загружены полностью, таблица сообщений пуста</response>
        /// <response code="400">Обнаружены ошибки при обработке запроса от источников данных. В data будет локализованный текст ошибки.</response>
        /// <response code="401">Учетные данные для авторизации некорректны.</response>
        [Obsolete("Эндпоинт устарел, используйте /data-model/sources/list")]
        [HttpGet]
        [ActionName("appdata-datasources")]
        [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), 200)]
        public async Task<IActionResult> GetAppDataSources(CancellationToken cToken)
        {
            // Sources are reached through data sets: a source is listed only when the user can
            // read at least one of its data sets.
            var dataSets = _db.DataSets.AsQueryable();

            dataSets = await _resourceService.GetAccessibleResources<DataSet>(User, ResourceType.DataSet, dataSets, ZaldeTecOperations.Read, cToken);

            List<DataSourceViewModel> result;
            // Gets the distinct ids of the sources behind the readable data sets. These ids limit
            // the source query that follows.
            var dataSourceIds = await dataSets.Select(x => x.DataSourceId).Distinct().ToListAsync();
            // DWH sources are left out of this query. Their data sets are included so that the
            // direct and loadable flags below can be computed from them.
            List<DataSource> dataSources = await _db.DataSources.Include(x => x.DataSets).AsNoTracking().Where(x =>
            dataSourceIds.Contains(x.Id) && x.Category != Category.DWH).ToListAsync(cToken);
            // When at least one source is found, the read-and-write DWH source from the DWH
            // service is added to the list. With no readable data sets the list stays empty and no
            // DWH entry is added.
            if (dataSources != null && dataSources.Count > 0 && !dataSources.Select(s => s.Category).Contains(Category.DWH))
            {
                var dw = await _dwhService.GetDwhReadAndWriteAsync(cToken);
                dataSources.Add(dw);
            }
            
            // Drops each source whose loaded data sets are all non-direct, and any read-only DWH
            // source. An empty data set list is dropped too, since All is true on an empty
            // sequence. A source whose DataSets is null passes the first test.
            dataSources.RemoveAll(
                dataSource => (dataSource.DataSets != null && dataSource.DataSets.All(dset => !dset.IsDirect)) 
                || DatasourceConditionsHelper.IsReadOnlyDwh(dataSource)   );
            
            // The two flags fall back to false when DataSets is null, so such a source reports
            // neither direct nor loadable sets.
            result = dataSources.Select(s => new DataSourceViewModel
            {
                Id = s.Id,
                Name = s.Name,
                Description = s.Description,
                Type = NamingHelper.GetEnumDescriptionOrName(s.DataSourceType),
                HasDirectDataSets = s.DataSets?.Any(ds => ds.IsDirect) ?? false,
                HasLoadableDataSets = s.DataSets?.Any(ds => !ds.IsDirect) ?? false,
                Category = (int)s.Category,
            }).ToList();
            // Sorting uses the view model's integer Category: entries whose value equals 3 come
            // first, then the rest by name.
            result = result.OrderByDescending(x => x.Category == 3).ThenBy(x => x.Name).ToList();
            
            return Ok(result);
        }

        /// <summary>
        /// Получение списка источников данных
        /// </summary>
        /// <remarks>
        /// В тексте ответа фактически используется <b>RootData</b> как массив данных<br />
        /// Строгая схема ответа:<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">SuccessResponse(DataBodyResponse(PagedList&lt;DataSourceViewModel&gt;)):</span>
        /// <div class="schema-object">
        ///  <div class="schema-row">
        ///  	<span class="schema-element wide label">Data:</span>
        ///  	<div class="schema-object">
        ///  	<div class="schema-row">
        ///  			<span class="schema-element wide label">Model:</span>
        ///  			<div class="schema-object">
        ///  			<div class="schema-row">
        ///  				<span class="schema-element wide label">TotalRowsCount:</span>
        ///  				<span class="schema-element">long</span>
        ///  			</div>
        ///  			<div class="schema-row">
        ///  				<span class="schema-element wide label">TotalPagesCount:</span>
        ///  				<span class="schema-element">int</span>
        ///  			</div>
        ///  			<div class="schema-row">
        ///  				<span class="schema-element wide label">PageNumber:</span>
        ///  				<span class="schema-element">int</span>
        ///  			</div>
        ///  			<div class="schema-row">
        ///  				<span class="schema-element wide label">Data:</span>
        ///  					<span class="schema-element">IEnumerable&lt;<b>[<see cref="DataSourceViewModel">Схема DataSourceViewModel</see>]</b>&gt;</span>
        ///  			</div>
        ///  			</div>
        ///  		</div>
        ///  		<div class="schema-row">
        ///  			<span class="schema-element wide label">Errors:</span>
        ///  			<span class="schema-element">IEnumerable&lt;string&gt;</span>
        ///  		</div>
        ///  	</div>
        ///  </div>
        /// </div>
        /// </div>
        /// </remarks>
        /// <returns>Список источников данных</returns>
        /// <response code="200">Данные загружены полностью, таблица сообщений пуста</response>
        /// <response code="400">Обнаружены ошибки при обработке запроса от источников данных. В data будет локализованный текст ошибки.</response>
        /// <response code="401">Учетные данные для авторизации некорректны.</response>
        [HttpPost]
        [ActionName("data-model/sources/list")]
        [ProducesResponseType(typeof(PagedList<DataSourceViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        public async Task<IActionResult> GetPaginatedDataSources([FromBody] DataSourcePageRequest input, CancellationToken cToken = default)
        {
            // The data source service handles paging, filtering and access. ResponseHelper turns
            // its operation result into the HTTP response and status.
            var result = await _dataSourceService.GetPaginatedDataSourcesAsync(input, cToken);
            return ResponseHelper.CreateResponse(result);
        }
        
        /// <summary>
        /// Получение списка источников данных
        /// </summary>
        /// <remarks>
        /// Cтрогая схема ответа без data обертки:<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">SuccessResponse(PagedList&lt;DataSourceViewModel&gt;):</span>
        /// <div class="schema-object">
        ///  <div class="schema-row">
        ///  	<span class="schema-element wide label">Model:</span>
        ///  	<div class="schema-object">
        ///  		<div class="schema-row">
        ///  			<span class="schema-element wide label">TotalRowsCount:</span>
        ///  			<span class="schema-element">long</span>
        ///  		</div>
        ///  		<div class="schema-row">
        ///  			<span class="schema-element wide label">TotalPagesCount:</span>
        ///  			<span class="schema-element">int</span>
        ///  		</div>
        ///  		<div class="schema-row">
        ///  				<span class="schema-element wide label">PageNumber:</span>
        ///  				<span class="schema-element">int</span>
        ///  		</div>
        ///  		<div class="schema-row">
        ///  			<span class="schema-element wide label">Data:</span>
        ///  			<span class="schema-element">IEnumerable&lt;<b>[<see cref="DataSourceViewModel">Схема DataSourceViewModel</see>]</b>&gt;</span>
        ///  		</div>
        ///  	</div>
        ///  </div>
        /// </div>
        /// </div>
        /// </remarks>
        /// <returns>Список источников данных</returns>
        /// <response code="200">Данные загружены полностью, таблица сообщений пуста</response>
        /// <response code="400">Обнаружены ошибки при обработке запроса от источников данных. В data будет локализованный текст ошибки.</response>
        /// <response code="401">Учетные данные для авторизации некорректны.</response>
        [HttpPost]
        [ActionName("datasources")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        public async Task<IActionResult> GetAllDataSourcesPaginator([FromBody] DataSourcePageRequest input, CancellationToken cToken)
        {
            // Takes the same DataSourcePageRequest as data-model/sources/list but calls
            // GetAllDataSourceAsync. ResponseHelper maps that result's status to the HTTP result.
            var result = await _dataSourceService.GetAllDataSourceAsync(input, cToken);
            return ResponseHelper.CreateResponse(result);
        }


        /// <summary>
        /// The facade returns each source paired with its access operations string. Each pair
        /// becomes one view model, with the string stored as AccessModifiers.Self.
        /// </summary>
        private async Task<List<DataSourceViewModel>> GetDataSources(IEnumerable<DataSource> dataSources,
            IResourceService resourceService, ClaimsPrincipal user)
        {
            var accessOperations = await _accessCheckerFacade.GetAccessOperationsStringAsync(dataSources);

            return accessOperations.Select(kvp => new DataSourceViewModel
            {
                Id = kvp.Key.Id,
                Name = kvp.Key.Name,
                Description = kvp.Key.Description,
                Type = NamingHelper.GetEnumDescriptionOrName(kvp.Key.DataSourceType),
                Category = (int)kvp.Key.Category,
                DataSourceTypeId = kvp.Key.DataSourceType,
                AccessModifiers = new ResourceModifierViewModel { Self = kvp.Value },
            }).ToList();
        }

        /// <summary>
        /// Получение источника данных по id
        /// </summary>
        [HttpGet]
        [ActionName("datasource/{id}")]
        public async Task<IActionResult> GetDataSourceByIdAsync([FromRoute] int id, CancellationToken cToken = default)
        {
            // Parameters are included because the handler below formats them for the response.
            var targetDataSource = await _db.DataSources
               .Include(ds => ds.Parameters)
               .AsNoTracking()
               .FirstOrDefaultAsync(ds => ds.Id == id, cToken);

            if (targetDataSource == null)
            {
                // Setting Response.StatusCode works here because a JsonResult without its own
                // StatusCode leaves the response status as it was set.
                Response.StatusCode = 404;
                return new JsonResult(new { Errors = _localizerShared["DataSourceIsNotFound"].ToString() });
            }

            // Existence is checked before access, so an unknown id gives 404 rather than 403 to
            // any caller.
            if (!await _accessCheckerFacade.CheckAsync(AllowOperationType.Read, targetDataSource, cancellationToken: cToken))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // These defaults let the response be built even when the handler work fails: empty
            // params, no errors and a null handler.
            Dictionary<string, string> returnedParameters = new();
            List<string> errors = new();
            IDataSource dataSourceHandler = null;

            // Looking up the handler or preparing parameters may throw. The message is collected
            // and the action still returns 200 with empty Params, so clients must check Errors.
            try
            {
                dataSourceHandler = _dataSetsService.GetEtlDatasourceHandler(targetDataSource);
                returnedParameters = dataSourceHandler
                   .PrepareDataSourceFieldParameters(targetDataSource.Parameters);
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            // QuoteSymbol is set only when the resolved handler is a database source. It stays
            // null when the handler is of another kind or could not be resolved. The access
            // operations string is fetched separately for this single source.
            return Ok(new GetDataSourceViewModel
            {
                Id = targetDataSource.Id,
                Name = targetDataSource.Name,
                Description = targetDataSource.Description,
                DataSourceType = targetDataSource.DataSourceType,
                Category = targetDataSource.Category,
                Params = returnedParameters,
                QuoteSymbol = (dataSourceHandler as IDatabaseSource)?.QuoteSymbol,
                AccessModifiers = new ResourceModifierViewModel
                {
                    Self = await _accessCheckerFacade.GetAccessOperationsStringAsync(targetDataSource, cancellationToken: cToken),
                },
                Errors = errors,
            });
        }

        /// <summary>
        /// Создание источника данных
        /// </summary>
        [HttpPost]
        [ActionName("datasource")]
        public async Task<IActionResult> CreateDataSource([FromBody] CreateOrChangeDataSourceViewModel dataSourceParameters)
        {
            var res = await _dataSourceService.CreateDataSourceAsync(dataSourceParameters, User);
            // Any status other than Success, Error and AccessDenied, NotFound included, falls to
            // the default branch and returns 404.
            switch (res.Status)
            {
                case StatusOperation.Success:
                    return Ok(res.Result);
                case StatusOperation.Error:
                    // An Error result carries an exception, and only its message goes back in the
                    // 400 body.
                    return BadRequest(new ErrorResponse(res.Exception.Message));
                case StatusOperation.AccessDenied:
                    return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                    {
                        StatusCode = 403,
                    };
                default:
                    return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()))
                    {
                        StatusCode = 404,
                    };
            }
        }

        /// <summary>
        /// Редактирование источника данных
        /// </summary>
        [HttpPut]
        [ActionName("datasource/{id}")]
        public async Task<IActionResult> ChangeDataSource([FromBody] CreateOrChangeDataSourceViewModel dataSourceParameters, [FromRoute] int id)
        {
            // The type id is checked before the entity is loaded, so an unknown type gives 400
            // even for an id that does not exist. The category resolved here is written to the
            // entity later.
            if (!_dataSetsService.TryGetDataSourceCategory((DataSourceType)dataSourceParameters.TypeId, out var category))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", dataSourceParameters.Name, id, "Failed", "Unknown Data connection type");
                Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse(_localizer["UnknownDataSourceType"].ToString()));
            }

            // The entity is loaded with tracking because its fields are changed and saved below.
            var sourceDataSource = await _db.DataSources.FirstOrDefaultAsync(f => f.Id == id);
            if (sourceDataSource == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", dataSourceParameters.Name, id, "Failed", "Data connection is not found");
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizerShared["DataSourceIsNotFound"].ToString()));
            }

            // The requested type is applied to the tracked entity before the access check, so the
            // check below runs against the entity with the new type already set.
            sourceDataSource.DataSourceType = (DataSourceType)dataSourceParameters.TypeId;

            if (!await _accessCheckerFacade.CheckAsync(AllowOperationType.Update, sourceDataSource))
            {
                // A denied update on a DWH source is reported as 405 with its own audit text,
                // instead of the general 403.
                if (sourceDataSource.Category == Category.DWH)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", "Data connection cannot be edited or deleted");
                    return ResponseHelper.ErrorResponse(_localizer["DataSourceCannotBeEditedOrDeleted"].ToString(), 405);
                }
                
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", "AccessDenied");

                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }


            // Uniqueness is checked only when the name actually changes, so saving a source under
            // its current name passes. The check compares against all data sources.
            if (sourceDataSource.Name != dataSourceParameters.Name && await _db.DataSources.AnyAsync(x => x.Name == dataSourceParameters.Name))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", dataSourceParameters.Name, id , "Failed", "Data connection with the same name already exists");
                return BadRequest(new ErrorResponse(_localizer["DataSourceWithSameNameAlreadyExists"].ToString()));
            }

            sourceDataSource.Name = dataSourceParameters.Name;
            sourceDataSource.Description = dataSourceParameters.Description;
            sourceDataSource.Category = category;
            // Update marks the entity as modified. The mediator is notified with the changed
            // entity before SaveChangesAsync further down has written it.
            _db.Update(sourceDataSource);
            await _resourceMediator.Notify(sourceDataSource, ChangeType.Update);

            // Existing parameter rows are loaded with tracking so they can be updated in place,
            // matched by name, below.
            var existingSourceParameters = await _db.DataSourceParameters.Where(w => w.DataSourceId == id).ToArrayAsync();
            // The handler is picked by the requested type. It turns the submitted values, each
            // converted with ToString, into database parameter rows, with the existing rows passed
            // in.
            IDataSource dataSourceHandle = _dataSetsService.GetDataSourceHandler((DataSourceType)dataSourceParameters.TypeId);

            List<DataSourceParameter> newParams = dataSourceHandle
                .PrepareDataSourceDatabaseParameters(dataSourceParameters.Params.ToDictionary(k => k.Key, v => v.Value.ToString()),
                existingSourceParameters);

            // Decides whether data must be reloaded into the temp table: file sources only when
            // file_name or sheet_name changed, API sources always, other categories never.
            // Example: a file source whose sheet_name goes from "Sheet1" to "Sheet2" with the same
            // file_name sets the flag.
            bool isLoadIntoTempTableRequired = false;
            if (category == Category.File)
            {
                // A missing parameter reads as null on either side, so a parameter that appears
                // for the first time also counts as a change.
                var existingFileName = existingSourceParameters.Where(p => p.Name == "file_name").Select(p => p.Value).FirstOrDefault();
                var existingSheetName = existingSourceParameters.Where(p => p.Name == "sheet_name").Select(p => p.Value).FirstOrDefault();
                var newFileName = newParams.Where(p => p.Name == "file_name").Select(p => p.Value).FirstOrDefault();
                var newSheetName = newParams.Where(p => p.Name == "sheet_name").Select(p => p.Value).FirstOrDefault();

                if (existingFileName != newFileName || existingSheetName != newSheetName)
                {
                    isLoadIntoTempTableRequired = true;
                }
            }
            else if (category == Category.API)
            {
                isLoadIntoTempTableRequired = true;
            }

            // Upsert by parameter name. Existing rows with a matching name take the new value; new
            // names are attached to this source and added. Existing rows missing from newParams
            // are left as they are.
            foreach (var parameter in newParams)
            {
                var existingSourceParameter = existingSourceParameters
                   .FirstOrDefault(f => f.Name == parameter.Name);

                if (existingSourceParameter != null)
                {
                    existingSourceParameter.Value = parameter.Value;
                    _db.Update(existingSourceParameter);
                }
                else
                {
                    parameter.DataSource = sourceDataSource;
                    _db.DataSourceParameters.Add(parameter);
                }
            }

            // The source fields and parameters are saved before the reload, so a failed reload
            // below returns 500 while the edit itself stays saved.
            await _db.SaveChangesAsync();

            if (isLoadIntoTempTableRequired)
            {
                try
                {
                    await LoadDataIntoTempTableAsync(sourceDataSource);
                }
                catch (Exception ex)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", "Data load error occured");
                    Response.StatusCode = 500;
                    return new JsonResult(new ErrorResponse($"{_localizer["DataLoadErrorOccured"]}: {ex.Message}"));
                }
            }

            await _auditService.AddEventAuditRecordAsync(LoggableAction.Edit, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Success", "Data connection was edited");
            return new JsonResult(new SuccessResponse(_localizer["DataSourceWasEditedSuccessfully"].ToString(), sourceDataSource.Id));
        }

        /// <summary>
        /// Удалить источник данных
        /// </summary>
        [HttpDelete]
        [ActionName("datasource")]
        public async Task<JsonResult> DeleteDataSource(int datasource_id)
        {
            // Parameters, data sets, their transfer jobs and their logs are loaded so the context
            // tracks the whole graph when the source is removed. The loaded data sets also feed
            // the per-dataset audit records below.
            var targetDataSource = await _db.DataSources
                .Include(x => x.Parameters)
                .Include(x => x.DataSets)
                .ThenInclude(x => x.DataTransferJobInfos)
                .ThenInclude(x => x.DataTransferLogs)
                .FirstOrDefaultAsync(f => f.Id == datasource_id);

            if (targetDataSource == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", null, datasource_id , "Failed", "Data connection is not found");
                Response.StatusCode = 404;
                return new JsonResult(new { Errors = _localizerShared["DataSourceIsNotFound"].ToString() });
            }

            // Access is checked before the DWH test. A caller without delete rights gets 403 for a
            // DWH source, while an authorized caller gets 405.
            if (!await _resourceService.IsResourceAccessible(User, ResourceType.DataSource, targetDataSource.Id.ToString(), ZaldeTecOperations.Delete))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", targetDataSource.Name , targetDataSource.Id, "Failed", "AccessDenied");
                Response.StatusCode = 403;
                return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
            }

            if (targetDataSource.Category == Category.DWH)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", targetDataSource.Name,  targetDataSource.Id, "Failed", "Data connection cannot be edited or deleted");
                Response.StatusCode = 405;
                return new JsonResult(new { Errors = _localizer["DataSourceCannotBeEditedOrDeleted"].ToString() });
            }

            // Applications that point at this source are detached by setting DatasourceId to 0.
            // The SaveChangesAsync at the end writes this change.
            var applications = await _db.Applications.Where(w => w.DatasourceId == datasource_id).ToListAsync();
            foreach (var app in applications)
            {
                app.DatasourceId = 0;
            }

            // The source's warehouse storage is removed through the default storable handler
            // before the database rows are deleted. The success audit record is written straight
            // after, before the remaining steps finish.
            await _dataSetsService.GetDefaultStorableHandler().DeleteDataWarehouseDataSourceStorageAsync(targetDataSource);
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", targetDataSource.Name,  targetDataSource.Id, "Success", "Data connection was deleted");

            // One audit record is written per loaded data set, which relies on the DataSets
            // include above.
            foreach (var dataSet in targetDataSource.DataSets)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", dataSet.Name, dataSet.Id, "Success", "Dataset was deleted");
            }

            // Tree nodes tied to this source are removed through the sub-dataset service, which
            // shares this controller's context.
            await _subDatasetsService.RemoveTreeNodesAssociatedDataSourceAsync(targetDataSource.Id);


            // Removing the entity and notifying the mediator come before the single
            // SaveChangesAsync, which also writes the application updates.
            _db.Remove(targetDataSource);
            await _resourceMediator.Notify(targetDataSource, ChangeType.Delete);

            await _db.SaveChangesAsync();

            return new JsonResult(new SuccessResponse(_localizer["DataSourceWasDeletedSuccessfully"].ToString()));
        }

        /// <summary>
        /// Получение списка всех источников данных
        /// </summary>
        /// <remarks>
        /// Строгая схема ответа при статусе Ok(200):<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">IEnumerable&lt;DataSourceTypeViewModel&gt;:</span>
        /// <div class="schema-object">
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Name:</span>
        /// 		<span class="schema-element">string</span>
        /// 	</div>
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Id:</span>
        /// 		<span class="schema-element">int</span>
        /// 	</div>
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Category:</span>
        /// 		<span class="schema-element">string</span>
        /// 	</div>
        /// </div>
        /// </div>
        /// <br />
        /// Строгая схема ответа при статусе BadRequest(400):<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">ErrorResponse:</span>
        /// <div class="schema-object">
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Errors:</span>
        /// 		<span class="schema-element">string</span>
        /// 	</div>
        /// </div>
        /// </div>
        /// </remarks>
        /// <returns>
        /// При успешном запросе - статус Ok и список типов источников данных.
        /// При возникновении ошибок - статус BadRequest и строку с ошибкой
        /// </returns>
        /// <response code="200">Успешное получение типов источников данных</response>
        /// <response code="400">Обнаружены ошибки при обработке запроса от источников данных. В data будет локализованный текст ошибки.</response>
        /// <response code="401">Учетные данные для авторизации некорректны.</response>
        [HttpGet]
        [ActionName("datasource-types")]
        [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), 200)]
        [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), 400)]
        public async Task<IActionResult> GetDataSourceTypesAsync()
        {
            // ResponseHelper builds the response from the service result, so the status comes from
            // that result rather than being set here.
            var source =  await _dataSourceService.GetDataSourceTypesByAccessAsync();
            return ResponseHelper.CreateResponse(source);
        }

        /// <summary>
        /// Получение параметров источника данных по типу
        /// </summary>
        [HttpGet]
        [ActionName("datasource-params")]
        public IActionResult GetDataSourceParametersByType(DataSourceType sourcetype)
        {
            // Only OdbLinuxFileIniException is turned into a localized 400. Any other exception
            // from the handler propagates.
            try
            {
                // Each parameter descriptor is reduced to Name, LocalizedName, Type, Required and
                // Options, so other members such as IsEncrypted are not returned.
                var result = _dataSetsService.GetDataSourceHandler(sourcetype).GetDataSourceParameters()
                .Select(s => new { s.Name, s.LocalizedName, s.Type, s.Required, s.Options }).ToArray();
                return Ok(result);
            }
            catch (OdbLinuxFileIniException)
            {
                return BadRequest(new ErrorResponse(_localizer["OdbLinuxFileIniException"].ToString()));
            }
        }

        /// <summary>
        /// Получение списка таблиц/коллекций в БД, к которой выполняется подключение с введенными параметрами
        /// </summary>
        [HttpPost]
        [ActionName("datasource-checktables")]
        public async Task<IActionResult> CheckDataSourceTableName([FromBody] JsonElement dataSourceParameters)
        {
            // Requires the right to create data sources even when datasource_id names an existing
            // source. In that case an Update check is added further down.
            if (!await _resourceService.IsResourceCreationAccessible(User, ResourceType.DataSource))
            {
                Response.StatusCode = 403;
                return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
            }

            // The result of TryGetProperty is ignored. Whatever text the element gives is checked
            // by the enum parse below.
            dataSourceParameters.TryGetProperty("datasource_type_id", out var dataSourceTypeIdJson);
            var dataSourceTypeIdValue = dataSourceTypeIdJson.ToString();

            var existParams = dataSourceParameters.TryGetProperty("params", out var paramsJson);
            // A missing params property also ends up here, because a default element's kind is
            // Undefined, not Object.
            if (paramsJson.ValueKind != JsonValueKind.Object)
            {
                Response.StatusCode = 400;
                return new JsonResult(new { Errors = _localizerShared["WrongObjectFormat", "params"].ToString() });
            }

            // Each property value is stored as its JSON text through ToString. Duplicate property
            // names make ToDictionary throw.
            var jsonParams = existParams ? paramsJson.EnumerateObject().ToArray() : Array.Empty<JsonProperty>();
            Dictionary<string, string> fieldParameters = jsonParams
                .ToDictionary(k => k.Name, v => v.Value.ToString());

            // Enum.TryParse accepts any integer text, so IsDefined is also needed. For example,
            // "999" parses to an undefined value and is rejected, while a defined name or number
            // passes.
            if (!Enum.TryParse<DataSourceType>(dataSourceTypeIdValue, out var dataSourceType) || !Enum.IsDefined(typeof(DataSourceType), dataSourceType))
            {
                Response.StatusCode = 400;
                return new JsonResult(new { Errors = _localizerShared["WrongEnumFormat", "datasource_type_id"].ToString() });
            }

            // datasource_id is optional. A missing, non-integer or unknown id leaves the stored
            // parameters null, and the request is handled as a new source.
            var existDataSourceId = dataSourceParameters.TryGetProperty("datasource_id", out var dataSourceIdJson);
            List<DataSourceParameter> previousDataSourceParameters = null;

            if (existDataSourceId && int.TryParse(dataSourceIdJson.ToString(), out int dataSourceId))
            {
                var previousDataSource = await _db.DataSources
                    .Include(i => i.Parameters)
                    .FirstOrDefaultAsync(f => f.Id == dataSourceId);
                
                if (previousDataSource != null)
                {
                    // An existing source also needs Update rights on top of the creation check
                    // above. Only then are its stored parameters handed to the handler.
                    if (!await _accessCheckerFacade.CheckAsync(AllowOperationType.Update, previousDataSource))
                    {
                        Response.StatusCode = 403;
                        return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
                    }

                    previousDataSourceParameters = previousDataSource.Parameters;
                }
            }
            
            // Tables are listed through the REST API handler lookup, unlike the connectivity
            // check, which uses GetDataSourceHandler for the same type.
            var handler = _dataSetsService.GetRestAPIDataSourceHandler(dataSourceType);
            var requiredFields = handler.GetDataSourceParameters()
                .Where(w => w.Required);

            /*
                Если запрашиваем список таблиц на уже существующем источнике, то зашифрованные поля
                в requiredFields не учитываем
            */
            if (previousDataSourceParameters != null)
            {
                requiredFields = requiredFields.Where(w => !w.IsEncrypted);
            }

            var requiredFieldNames = requiredFields.Select(s => s.Name).ToArray();
            // The ContainsKey test runs first and || short-circuits, so the indexer in the second
            // test runs only when every required name is present. An empty value also fails.
            // Example: with required {"host","port"} and port given as "", the result is 400.
            if (!requiredFieldNames.All(a => fieldParameters.ContainsKey(a)) || requiredFieldNames.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
            {
                Response.StatusCode = 400;
                return new JsonResult(new { Errors = _localizer["RequiredFieldsAreNotSpecified"].ToString() });
            }

            try
            {
                // The stored parameters are passed along so the handler can use them for an
                // existing source. Any exception from the handler becomes a 400 with its message.
                var tables = await handler.GetTableName(fieldParameters, previousDataSourceParameters);

                return Ok(new
                {
                    Data = tables
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Errors = ex.Message });
            }
        }

        /// <summary>
        /// Проверка подключения к источнику данных с введенными параметрами
        /// </summary>
        /// <returns>Возвращается Json, в элементе Data находится возможное сообщение о подключению, в элементе Errors находится возможная ошибка при подключению</returns>
        [HttpPost]
        [ActionName("datasource-check")]
        public async Task<JsonResult> CheckConnectivity([FromBody] JsonElement dataSourceParameters)
        {
            try
            {
                // One try wraps the whole body, so parsing, lookup and handler failures are logged
                // and returned as 400 with the exception message.
                if (!await _resourceService.IsResourceCreationAccessible(User, ResourceType.DataSource))
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
                }

                // Parsing and checks follow the same steps as CheckDataSourceTableName: type id
                // text, params object, defined enum value, optional existing id with an Update
                // check, then required fields.
                dataSourceParameters.TryGetProperty("datasource_type_id", out var dataSourceTypeIdJson);
                var dataSourceTypeIdValue = dataSourceTypeIdJson.ToString();
                var existParams = dataSourceParameters.TryGetProperty("params", out var paramsJson);
                if (paramsJson.ValueKind != JsonValueKind.Object)
                {
                    Response.StatusCode = 400;
                    return new JsonResult(new { Errors = _localizerShared["WrongObjectFormat", "params"].ToString() });
                }

                var jsonParams = existParams ? paramsJson.EnumerateObject().ToArray() : Array.Empty<JsonProperty>();
                Dictionary<string, string> fieldParameters = jsonParams
                    .ToDictionary(k => k.Name, v => v.Value.ToString());

                if (!Enum.TryParse<DataSourceType>(dataSourceTypeIdValue, out var dataSourceType) || !Enum.IsDefined(typeof(DataSourceType), dataSourceType))
                {
                    Response.StatusCode = 400;
                    return new JsonResult(new { Errors = _localizerShared["WrongEnumFormat", "datasource_type_id"].ToString() });
                }
                
                var existDataSourceId = dataSourceParameters.TryGetProperty("datasource_id", out var dataSourceIdJson);
                List<DataSourceParameter> previousDataSourceParameters = null;
                
                if (existDataSourceId && int.TryParse(dataSourceIdJson.ToString(), out int dataSourceId))
                {
                    var previousDataSource = await _db.DataSources
                        .Include(i => i.Parameters)
                        .FirstOrDefaultAsync(f => f.Id == dataSourceId);

                    if (previousDataSource != null)
                    {
                        if (!await _accessCheckerFacade.CheckAsync(AllowOperationType.Update, previousDataSource))
                        {
                            Response.StatusCode = 403;
                            return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
                        }

                        previousDataSourceParameters = previousDataSource.Parameters;
                    }
                }

                // Here the handler comes from GetDataSourceHandler. Its parameter descriptors
                // decide which fields are required.
                var handler = _dataSetsService.GetDataSourceHandler(dataSourceType);
                var requiredFields = handler.GetDataSourceParameters()
                    .Where(w => w.Required);
                
                /*
                    Если запрашиваем информацию о подключении к уже существующему источнику, то зашифрованные поля
                    в requiredFields не учитываем
                */
                if (previousDataSourceParameters != null)
                {
                    requiredFields = requiredFields.Where(w => !w.IsEncrypted);
                }

                var requiredFieldNames = requiredFields.Select(s => s.Name).ToArray();
                if (!requiredFieldNames.All(a => fieldParameters.ContainsKey(a)) || requiredFieldNames.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
                {
                    Response.StatusCode = 400;
                    return new JsonResult(new { Errors = _localizer["RequiredFieldsAreNotSpecified"].ToString() });
                }

                // The handler reports success in Key. On failure, Value holds the exception whose
                // message is returned with 400.
                KeyValuePair<bool, Exception> status = await handler.CheckConnectivity(fieldParameters, previousDataSourceParameters);

                if (status.Key)
                {
                    return new JsonResult(new { Data = _localizer["SuccessfulConnection"].ToString() });
                }
                else
                {
                    Response.StatusCode = 400;
                    return new JsonResult(new { Errors = status.Value.Message });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while data source check connectivity.");
                Response.StatusCode = 400;
                return new JsonResult(new { Errors = ex.Message });
            }
        }

        /// <summary>
        /// Проверка подключения к существующему источнику данных
        /// </summary>
        /// <returns>Возвращается Json, в элементе Data находится возможное сообщение о подключению, в элементе Errors находится возможная ошибка при подключению</returns>
        [HttpGet]
        [ActionName("datasource-check-existing")]
        public async Task<JsonResult> CheckConnectivity(int datasource_id)
        {
            // The source is loaded untracked because it is only read. Its stored parameters are
            // the only input to the handler.
            var targetDataSource = await _db.DataSources
                .Include(i => i.Parameters)
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == datasource_id);

            if (targetDataSource == null)
            {
                Response.StatusCode = 404;
                return new JsonResult(new { Errors = _localizerShared["DataSourceIsNotFound"].ToString() });
            }

            // Needs only Read rights on the existing source, unlike the ad-hoc check, which needs
            // creation rights.
            if (!await _resourceService.IsResourceAccessible(User, ResourceType.DataSource, targetDataSource.Id.ToString(), ZaldeTecOperations.Read))
            {
                Response.StatusCode = 403;
                return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
            }

            // The handler is resolved outside the try block, so a failure to resolve it propagates
            // instead of becoming a 400.
            var dataSourceHandler = _dataSetsService.GetEtlDatasourceHandler(targetDataSource);
            try
            {
                // Null is passed for the field parameters, so the handler works from the stored
                // parameters alone.
                KeyValuePair<bool, Exception> status = await dataSourceHandler
                    .CheckConnectivity(null, targetDataSource.Parameters);

                if (status.Key)
                {
                    return new JsonResult(new { Data = _localizer["SuccessfulConnection"].ToString() });
                }
                else
                {
                    Response.StatusCode = 400;
                    return new JsonResult(new { Errors = status.Value.Message });
                }
            }
            catch (Exception ex)
            {
                Response.StatusCode = 400;
                return new JsonResult(new { Errors = ex.Message });
            }
        }

        /// <summary>
        /// Проверка подключения к хранилищу данных
        /// </summary>
        [HttpPost]
        [ActionName("datasource-check-dwh")]
        public async Task<IActionResult> CheckDataWarehouseConnectivity()
        {
            // SingleAsync needs exactly one source that matches the writable-DWH expression and
            // throws when there are none or several. This runs outside the try block below.
            var dataWarehouseSource = await _db.DataSources
                .Include(s => s.Parameters)
                .SingleAsync(DatasourceConditionsHelper.IsWritableDwhExpression);

            if (!await _resourceService.IsResourceAccessible(User, ResourceType.DataSource, dataWarehouseSource.Id.ToString(), ZaldeTecOperations.Read))
            {
                Response.StatusCode = 403;
                return new JsonResult(new { Errors = _localizerShared["AccessDenied"].ToString() });
            }

            // The default warehouse handler is used whatever the stored source type is, and it
            // receives the whole entity with its parameters.
            var dataWarehouseHandler = _dataSetsService.GetDefaultDataWarehouseHandler();

            try
            {
                KeyValuePair<bool, Exception> status = await dataWarehouseHandler
                    .CheckDataWarehouseConnectivity(dataWarehouseSource);

                if (status.Key)
                {
                    return new JsonResult(new { Data = _localizer["SuccessfulConnection"].ToString() });
                }
                else
                {
                    Response.StatusCode = 400;
                    return new JsonResult(new { Errors = status.Value.Message });
                }
            }
            catch (Exception ex)
            {
                Response.StatusCode = 400;
                return new JsonResult(new { Errors = ex.Message });
            }
        }

        /// <summary>
        /// Only ChangeDataSource calls this, after the edited parameters are saved, to reload the
        /// source's data through the default storable handler.
        /// </summary>
        private Task LoadDataIntoTempTableAsync(DataSource dataSource)
        {
            return _dataSetsService.GetDefaultStorableHandler()
                .LoadDataIntoTempTableAsync(dataSource, false);
        }

        /// <summary>
        /// Возвращает информацию о доступностях, например на создание из неких сущностей для UI (фронт-энд)
        /// </summary>
        [HttpPost]
        [ActionName("get-access-modifiers")]
        public async Task<IActionResult> GetAccessModifiers(string[] model)
        {
            // Keys are the requested names that are recognized. Each value holds "C" when creation
            // is allowed and an empty string otherwise. Example: ["source","x"] returns an entry
            // only for "source".
            var resultData = new Dictionary<string, object>();

            // A recognized name given twice makes Dictionary.Add throw, so each name may appear
            // only once.
            foreach (var name in model)
            {
                var isAccessible = false;
                var isProcessed = false;

                switch (name)
                {
                    case "source":
                        // The generic check asks about creating a DataSource in general, not about
                        // a specific entity.
                        isAccessible = await _accessCheckerFacade.CheckAsync<DataSource, int>(AllowOperationType.Create);
                        isProcessed = true;
                        break;
                    case "set":
                        isAccessible = await _accessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Create);
                        isProcessed = true;
                        break;
                }

                if (isProcessed)
                {
                    resultData.Add(name, new ResourceModifierViewModel()
                    {
                        Self = isAccessible ? "C" : string.Empty,
                    });
                }
            }

            return new JsonResult(resultData);
        }

        /// <summary>
        /// Lists the file names under the folder stored in a source's file_name parameter. It keeps
        /// only those whose path contains one of the requested file type's extensions.
        /// </summary>
        [HttpGet]
        [ActionName("datasource/{id}/files")]
        public async Task<IActionResult> GetFiles([FromRoute] int id, DataSourceType datasourceType)
        {
            // Allowed types are those DataHandlerHelper lists in the File category. Any other type
            // is rejected with 404 before the database is queried.
            var fileDataSourceTypes = DataHandlerHelper.GetDataSourceTypes()
                .Where(x => x.Category == Category.File)
                .Select(x => x.Type);

            if (!fileDataSourceTypes.Contains(datasourceType))
            {
                Response.StatusCode = 404;
                return new JsonResult(new { Errors = _localizerShared["WrongDataSourceType"].ToString() });
            }

            // The lookup uses only the source id and the parameter name. The given datasourceType
            // is not compared with the stored source's type.
            var result = await _dataSourceParametersRepository
                .GetAsync((DataSourceParameter x) => x.DataSourceId == id && x.Name == "file_name");

            // Only the NotFound status is tested here. For any other status, Result is read below.
            if (result.Status == StatusOperation.NotFound)
            {
                return new JsonResult(new { Errors = _localizerShared["DataSourceIsNotFound"].ToString() });
            }

            // The stored file_name value is used as the folder path to list.
            var path = result.Result.Value;

            // The Folder handler lists the entries in that path. Only the keys of the returned
            // info are used; they are matched and then cut to bare file names.
            var files = _dataSetsService.GetFileDataSourceHandler(DataSourceType.Folder)
                .GetFilesInfoInPath(path)
                .Select(x => x.Key);

            var fileHandler = _dataSetsService.GetFileDataSourceHandler(datasourceType);
            // Matching uses Contains anywhere in the key rather than checking the end of the name,
            // and Path.GetFileName then removes the directories.
            var filesByExtensions = files.Where(x => fileHandler.FileExtensions.Any(y => x.Contains(y)))
                .Select(Path.GetFileName);

            return new JsonResult(DataBodyResponse.Create(filesByExtensions));
        }

        /// <summary>
        /// Получение списка источников, которые можно использовать в трансформе
        /// </summary>
        /// <remarks>
        /// В тексте ответа фактически используется <b>RootData</b> как массив данных<br />
        /// Строгая схема ответа:<br />
        /// <br />
        /// <div class="schema-container">
        /// <span class="schema-title">DataBodyResponse(IEnumerable&lt;DataSourceViewModel&gt;):</span>
        /// <div class="schema-object">
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Model:</span>
        /// 		<span class="schema-element">IEnumerable&lt;<b>[<see cref="DataSourceViewModel">Схема DataSourceViewModel</see>]</b>&gt;</span>
        /// 	</div>
        /// 	<div class="schema-row">
        /// 		<span class="schema-element wide label">Errors:</span>
        /// 		<span class="schema-element">IEnumerable&lt;string&gt;</span>
        /// 	</div>
        /// </div>
        /// </div>
        /// </remarks>
        /// <returns>Список источников данных и возможные сообщения об ошибках при обращении</returns>
        /// <response code="200">Данные загружены полностью, таблица сообщений пуста</response>
        /// <response code="400">Обнаружены ошибки при обработке запроса от источников данных. В data будет локализованный текст ошибки.</response>
        /// <response code="401">Учетные данные для авторизации некорректны.</response>
        [HttpPost]
        [ActionName("sourceable")]
        public Task<PagedList<SourceableViewModel>> GetSourceablesAsync(SourceablePageRequest request, CancellationToken cToken = default)
        {
            // Passes the request straight to the data source service. The request is bound without
            // an explicit binding-source attribute.
            return _dataSourceService.GetSourceablesAsync(request, cToken);
        }
    }
}
