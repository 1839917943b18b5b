/*
 * Exposes the data-source HTTP API under api/v0: listing sources, creating, changing and deleting
 * them, reading a source type's parameter schema, probing connections, listing files and reporting
 * create-access modifiers. Many actions only forward to the shared base controller or to
 * IDataSourceService. The rest run their own flow: parse the request, check access through
 * AccessCheckerFacade, load entities from the database context, then call a handler from
 * IDataHandlersService. The two JSON-body probes also load a stored source's parameters when a
 * datasource_id is sent, so the handler can reuse saved values for fields the client left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Middlewares;
using ZaldeTec.Repositories.Implementation.DataSource;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Repositories.RepositoryModel.DataSource;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl.Sourceable;

namespace ZaldeTec.ApiControllers.DataSources;

/// <summary>
/// Sealed API controller that adds its own routes on top of DataSourcesApiControllerBase. Every
/// action needs a Bearer token and passes the blocked-token filter. Errors are returned as
/// ErrorResponse bodies, with the status code set either on Response or on the JsonResult.
/// </summary>
[ApiController]
[Route("api/v0/[action]")]
[Consumes("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Produces("application/json")]
[Tags("DataSources API")]
public sealed class DataSourcesApiController : DataSourcesApiControllerBase
{
    /// <summary>
    /// Supplies the read-write DWH source that GetAppDataSources appends to the application's list.
    /// </summary>
    private readonly IDwhService dataWarehouseService;
    /// <summary>
    /// Gives the current user's id, which becomes OwnerId on the throw-away DataSource used for
    /// create-access checks.
    /// </summary>
    private readonly IUsersService usersService;
    /// <summary>
    /// Repository that GetFiles queries to find a source's stored file_name parameter.
    /// </summary>
    private readonly IDataSourceParameterRepository _dataSourceParameterRepository;
    /// <summary>
    /// Used to open named trace scopes in GetAccessModifiers; the constructor argument defaults to
    /// null when no logger is passed in.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    /// <summary>
    /// Most dependencies go straight to the base controller. Only the DWH service, users service,
    /// parameter repository and trace logger are kept here, for actions this class implements
    /// itself.
    /// </summary>
    public DataSourcesApiController(
        ZaldeTecDatabaseContext db,
        IDataSourceService dataSourceService,
        IDataHandlersService dataHandlersService,
        ISubDatasetsService subDatasetsService,
        IStringLocalizer<DataSourcesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IAuditService auditService,
        IDataSourceParameterRepository dataSourceParameterRepository,
        IAccessCheckerFacade accessCheckerFacade,
        ILogger<DataSourcesApiController> logger,
        IDwhService dwhService,
        IPublisherFactory publisherFactory,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        IUsersService usersService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger = null)
        : base(
            db,
            dataSourceService,
            dataHandlersService,
            subDatasetsService,
            localizer,
            localizerShared,
            auditService,
            accessCheckerFacade,
            logger,
            publisherFactory,
            transactionManager)
    {
        this.dataWarehouseService = dwhService;
        this.usersService = usersService;
        _dataSourceParameterRepository = dataSourceParameterRepository;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    ///     Получить коллекцию источников.
    /// </summary>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [HttpGet]
    [ActionName("datasources")]
    [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), StatusCodes.Status200OK)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetAllDataSources(CancellationToken cToken)
    {
        // Hides the base method with new so this class can attach its own route and access
        // metadata; the work is done by the base.
        return base.GetAllDataSources(cToken);
    }

    /// <summary>
    ///     Получить коллекцию источников, доступных приложению.
    /// </summary>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [Obsolete("Эндпоинт устарел, используйте /data-model/sources/list")]
    [HttpGet]
    [ActionName("appdata-datasources")]
    [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), StatusCodes.Status200OK)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAppDataSources(CancellationToken cToken)
    {
        // First finds the data sets the caller may read, then reduces them to their distinct
        // source ids. Only sources reachable through a readable data set take part.
        var dataSourceIds = await (await this.AccessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(AllowOperationType.Read, cToken))
            .Select(x => x.DataSourceId)
            .Distinct()
            .ToListAsync();

        // DWH sources are left out here; a single read-write DWH source is added back below. Data
        // sets are loaded so the direct/loadable flags can be computed.
        var dataSources = await this.Db.DataSources
            .Include(x => x.DataSets)
            .AsNoTracking()
            .Where(x => dataSourceIds.Contains(x.Id) && x.Category != DataSourceCategory.DWH)
            .ToListAsync(cToken);

        // The DWH source is only appended when the caller can read at least one non-DWH source;
        // with an empty list the result stays empty.
        if (dataSources != null && dataSources.Count > 0)
        {
            // The query above already drops DWH sources, so this test succeeds whenever the list
            // is non-empty.
            if (!dataSources.Select(s => s.Category).Contains(DataSourceCategory.DWH))
            {
                // Takes the read-write DWH source from the DWH service, not from the accessible-id
                // query, so it is added no matter which data sets the caller can read.
                var dwhSource = await this.dataWarehouseService.GetDwhReadAndWriteAsync(cToken);
                dataSources.Add(dwhSource);
            }
        }

        //remove data sources without direct data sets and read-only DWH
        dataSources.RemoveAll(dataSource => dataSource.DataSets != null
                                        && dataSource.DataSets.All(dset => !dset.IsDirect) || dataSource.IsReadOnlyDwh());

        // Before this projection, the RemoveAll above drops a source when it is a read-only DWH,
        // or when its DataSets is non-null and has no direct set. Because && binds tighter than
        // ||, a source with an empty DataSets list counts as "all non-direct" and is removed as
        // well. The result puts the DWH category first and then orders by name.
        var result = dataSources.Select(s => new DataSourceViewModel
            {
                Id = s.Id,
                Name = s.Name,
                Description = s.Description,
                Type = s.DataSourceType.GetEnumDescriptionOrName(),
                HasDirectDataSets = s.DataSets?.Any(ds => ds.IsDirect) ?? false,
                HasLoadableDataSets = s.DataSets?.Any(ds => !ds.IsDirect) ?? false,
                Category = (int)s.Category,
            })
            .OrderByDescending(x => x.Category == (int)DataSourceCategory.DWH)
            .ThenBy(x => x.Name)
            .ToList();

        return this.Ok(result);
    }

    /// <summary>
    ///     Получить коллекцию источников постранично с фильтрацией (для новых страниц).
    /// </summary>
    /// <param name="input"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [HttpPost]
    [ActionName("data-model/sources/list")]
    [ProducesResponseType(typeof(PagedList<DataSourceViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetPaginatedDataSources(
        [FromBody] DataSourcePageRequest input,
        CancellationToken cToken = default)
    {
        // Filtering, paging and access rules sit inside the data source service. This endpoint
        // only turns the service result into a response.
        var result = await this.DataSourceService.GetPaginatedDataSourcesAsync(input, cToken);
        // ResponseHelper picks the HTTP status from the operation result, so this action sets no
        // status itself.
        return ResponseHelper.CreateResponse(result);
    }

    /// <summary>
    ///     Получить коллекцию источников постранично.
    /// </summary>
    /// <param name="input"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [HttpPost]
    [ActionName("datasources")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetAllDataSourcesPaginator(
        [FromBody] DataSourcePageRequest input,
        CancellationToken cToken)
    {
        // Forwards to the base paginator. The path is the same as GET datasources, but the POST
        // verb tells the two apart.
        return base.GetAllDataSourcesPaginator(input, cToken);
    }

    /// <summary>
    ///     Получить источник по идентификатору.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [HttpGet]
    [ActionName("datasource/{id}")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetDataSourceByIdAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // Forwards to the base lookup by id; any not-found and access handling happens there.
        return base.GetDataSourceByIdAsync(id, cToken);
    }

    /// <summary>
    ///     Добавить новый источник.
    /// </summary>
    /// <param name="dataSourceParameters"></param>
    /// <returns></returns>
    [HttpPost]
    [ActionName("datasource")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateDataSourceAsync([FromBody] CreateDataSourceRequest dataSourceParameters)
    {
        // The service receives the whole ClaimsPrincipal, not a user id, and performs its own
        // access check. That check shows up here as the AccessDenied status.
        var result = await this.DataSourceService.CreateDataSourceAsync(
            dataSourceParameters,
            this.User);

        // Maps the service status to HTTP: Success gives 200 with the result, Exception gives 400
        // with its message, AccessDenied gives 403. Every other status, NotFound included, falls
        // through to 404.
        return result.Status switch
        {
            StatusOperation.Success => this.Ok(result.Result),
            StatusOperation.Exception => this.BadRequest(new ErrorResponse(result.Exception.Message)),
            StatusOperation.AccessDenied => new JsonResult(
                new ErrorResponse(this.LocalizerShared["AccessDenied"].ToString())) { StatusCode = 403 },
            _ => new JsonResult(new ErrorResponse(this.Localizer["NotFound"].ToString())) { StatusCode = 404 },
        };
    }

    /// <summary>
    ///     Изменить источник.
    /// </summary>
    /// <param name="dataSourceParameters"></param>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPut]
    [ActionName("datasource/{id}")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> ChangeDataSourceAsync(
        [FromBody] ChangeDataSourceRequest dataSourceParameters,
        [FromRoute] int id,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the base update; the id in the route picks the source to change.
        return base.ChangeDataSourceAsync(dataSourceParameters, id, cancellationToken);
    }

    /// <summary>
    ///     Удаление источника.
    /// </summary>
    /// <param name="datasource_id"></param>
    /// <returns></returns>
    [HttpDelete]
    [ActionName("datasource")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<JsonResult> DeleteDataSource(int datasource_id)
    {
        // Forwards to the base delete, which returns a JsonResult that already carries its status.
        return base.DeleteDataSource(datasource_id);
    }

    /// <summary>
    ///     Получить типы источников.
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [ActionName("datasource-types")]
    [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), StatusCodes.Status400BadRequest)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetDataSourceTypesAsync()
    {
        // Forwards to the base method that lists the available source types.
        return base.GetDataSourceTypesAsync();
    }

    /// <summary>
    ///     Получить параметры типа источника.
    /// </summary>
    /// <param name="sourcetype"></param>
    /// <returns></returns>
    [HttpGet]
    [ActionName("datasource-params")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public IActionResult GetDataSourceParametersByType(DataSourceType sourcetype)
    {
        // Only OdbLinuxFileIniException is caught, and it becomes a localized 400. Any other
        // failure from the handler lookup or the parameter schema reaches the global pipeline.
        try
        {
            // Picks the handler for the requested type. Its parameter definitions describe the
            // fields a client must fill in for that type.
            var handler = this.DataHandlersService.GetDataSourceHandler(sourcetype);
            // Projects each definition into an anonymous object with name, localized name, type,
            // required flag and options. Internal flags such as IsEncrypted are left out of the
            // response.
            var result = handler.GetDataSourceParameters().Select(s =>
                new
                {
                    s.Name,
                    s.LocalizedName,
                    s.Type,
                    s.Required,
                    s.Options
                });

            // ToArray runs the lazy projection inside the try, so exceptions thrown while
            // enumerating are still caught below.
            return this.Ok(result.ToArray());
        }
        catch (OdbLinuxFileIniException)
        {
            // The localizer key is the exception type's name, so the message text comes from the
            // controller's resource file.
            return this.BadRequest(new ErrorResponse(this.Localizer[nameof(OdbLinuxFileIniException)].ToString()));
        }
    }

    /// <summary>
    /// Получение названия таблиц для конфигурирования набора данных источника
    /// </summary>
    /// <param name="dataSourceParameters"></param>
    /// <returns></returns>
    [HttpPost]
    [ActionName("datasource-checktables")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CheckDataSourceTableName([FromBody] JsonElement dataSourceParameters)
    {
        // Only assigned when datasource_id parses as an int.
        int dataSourceId;

        // Получение типа источника
        dataSourceParameters.TryGetProperty("datasource_type_id", out var dataSourceType);
        // If datasource_type_id is absent, dataSourceType stays default and ToString gives an
        // empty string, which fails the enum parse further down.
        var dataSourceTypeId = dataSourceType.ToString();

        // Проверка наличия параметров
        var hasParams = dataSourceParameters.TryGetProperty("params", out var @params);
        // A missing "params" property also has ValueKind Undefined, so a request without params is
        // rejected here with 400.
        if (@params.ValueKind != JsonValueKind.Object)
        {
            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["WrongObjectFormat", "params"].ToString()));
        }

        var fieldValues = hasParams ? @params.EnumerateObject().ToArray() : [];

        // Every JSON value becomes a string. A string yields its raw text and a number or object
        // yields its JSON text. A property name that appears twice in params makes ToDictionary
        // throw, outside the try below.
        var fieldParameters = fieldValues.ToDictionary(k => k.Name, v => v.Value.ToString());

        // Enum.TryParse accepts names and numeric strings alike. IsDefined then rejects numbers
        // with no matching member, for example "999", which TryParse alone would let through.
        if (!Enum.TryParse<DataSourceType>(dataSourceTypeId, out var parsedType)
            || !Enum.IsDefined(typeof(DataSourceType), parsedType))
        {
            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["WrongEnumFormat", "datasource_type_id"].ToString()));
        }

        // The request's cancellation token is not passed on; default is used for this lookup.
        var ownerId = await this.usersService.GetCurrentUserIdAsync(default);
        // Access is judged on a transient DataSource with only owner and type filled in.
        // Permission can therefore depend on source type and ownership before any source exists.
        if (!await AccessCheckerFacade.CheckCreateAsync<DataSource, int>(new DataSource { OwnerId = ownerId, DataSourceType = parsedType }))
        {
            this.Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["AccessDenied"].ToString()));
        }

        // An optional datasource_id means the client is editing a stored source. Its saved
        // parameters can then fill in fields, such as secrets, that the client does not send
        // again.
        var hasDataSourceId = dataSourceParameters.TryGetProperty("datasource_id", out var dataSourceIdToken);

        List<DataSourceParameter> previousDataSourceParameters = null;
        // A non-numeric or unknown id is ignored quietly; the request goes on as if for a new
        // source.
        if (hasDataSourceId && int.TryParse(dataSourceIdToken.ToString(), out dataSourceId))
        {
            // Loads the stored parameters so the handler can merge them with the submitted ones.
            var previousDataSource = await this.Db.DataSources
                .Include(i => i.Parameters)
                .FirstOrDefaultAsync(f => f.Id == dataSourceId);
            if (previousDataSource is not null)
            {
                previousDataSourceParameters = previousDataSource.Parameters;
            }
        }

        // Table discovery uses the REST API handler for the type, unlike CheckConnectivity, which
        // uses the general data source handler.
        var ds = this.DataHandlersService.GetRestAPIDataSourceHandler(parsedType);

        // Deferred query: the encrypted-field filter below is stacked on it before it runs.
        var requiredParameters = ds.GetDataSourceParameters().Where(w => w.Required);
        // Если параметры для источника были сохранены, то
        // удаляем из обязательных зашифрованные параметры
        if (previousDataSourceParameters is not null)
        {
            // Encrypted parameters stop being required once a stored source exists, because their
            // saved values are passed to the handler. For example, a required password may be left
            // out when editing a stored source, but not when creating a new one.
            requiredParameters = requiredParameters.Where(w => !w.IsEncrypted);
        }

        // Materialised so the two checks below do not enumerate the handler's parameter list
        // again.
        var required = requiredParameters
            .Select(s => s.Name)
            .ToArray();

        // A required field must be present and non-empty. A JSON null becomes an empty string
        // through ToString, so it fails here too.
        if (!required.All(a => fieldParameters.ContainsKey(a)) || required.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
        {
            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(this.Localizer["RequiredFieldsAreNotSpecified"].ToString()));
        }

        try
        {
            // The handler returns a map from a name to a list of table names and gets the stored
            // parameters as a fallback. Any exception it throws becomes a 400 with that
            // exception's message.
            var res = await ds.GetTableName(fieldParameters, previousDataSourceParameters);
            return this.Ok(new SuccessResponse<Dictionary<string, List<string>>>(res));
        }
        catch (Exception ex)
        {
            return this.BadRequest(new ErrorResponse<string>(ex.Message));
        }
}

    /// <summary>
    ///     Проверка доступности источника.
    /// </summary>
    /// <param name="dataSourceParameters"></param>
    /// <returns></returns>
    [HttpPost]
    [ActionName("datasource-check")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> CheckConnectivity([FromBody] JsonElement dataSourceParameters, CancellationToken cancellationToken)
    {
        // Unlike the table-name endpoint, the whole flow sits in this try. Parse errors, such as
        // duplicate params keys, are logged and turned into 400 instead of escaping.
        try
        {
            dataSourceParameters.TryGetProperty("datasource_type_id", out var dataSourceType);
            var dataSourceTypeId = dataSourceType.ToString();

            var hasParams = dataSourceParameters.TryGetProperty("params", out var @params);

            if (@params.ValueKind != JsonValueKind.Object)
            {
                this.Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["WrongObjectFormat", "params"].ToString()));
            }

            var fieldValues = hasParams ? @params.EnumerateObject().ToArray() : [];

            var fieldParameters = fieldValues.ToDictionary(k => k.Name, v => v.Value.ToString());

            if (!Enum.TryParse<DataSourceType>(dataSourceTypeId, out var parsedType)
                || !Enum.IsDefined(typeof(DataSourceType), parsedType))
            {
                this.Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["WrongEnumFormat", "datasource_type_id"].ToString()));
            }

            // Uses the same create check as table discovery, so a caller who may not create this
            // type of source cannot probe connections to it either.
            var ownerId = await this.usersService.GetCurrentUserIdAsync(default);
            if (!await AccessCheckerFacade.CheckCreateAsync<DataSource, int>(new DataSource { OwnerId = ownerId, DataSourceType = parsedType }))
            {
                this.Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["AccessDenied"].ToString()));
            }

            // Same rule as in table discovery: a valid stored id supplies saved parameters, and an
            // invalid or unknown id is ignored.
            var hasDataSourceId = dataSourceParameters.TryGetProperty("datasource_id", out var dataSourceIdToken);
            List<DataSourceParameter> previousDataSourceParameters = null;
            if (hasDataSourceId && int.TryParse(dataSourceIdToken.ToString(), out var dataSourceId))
            {
                var previousDataSource = await this.Db.DataSources
                    .Include(i => i.Parameters)
                    .FirstOrDefaultAsync(f => f.Id == dataSourceId);
                if (previousDataSource is not null)
                {
                    previousDataSourceParameters = previousDataSource.Parameters;
                }
            }

            // The handler comes from the parsed type; the connection test itself runs in the base
            // helper below.
            var ds = this.DataHandlersService.GetDataSourceHandler(parsedType);

            // The helper reports success as a null or empty string and failure as an error
            // message. That message goes into the 400 body unchanged.
            var checkResult = await CheckDataSourceConnectivityAsync(ds, fieldParameters, previousDataSourceParameters, cancellationToken);

            if (string.IsNullOrEmpty(checkResult))
            {
                return new JsonResult(new SuccessResponse<string>(this.Localizer["SuccessfulConnection"].ToString()));
            }

            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(checkResult));
        }
        catch (Exception ex)
        {
            // Exceptions are logged here before becoming a 400; the other probe endpoints return
            // the message without logging.
            this.Logger.LogError(ex, "An error occurred while data source check connectivity.");
            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(ex.Message));
        }
    }

    /// <summary>
    ///     Проверка доступности существующего источника.
    /// </summary>
    /// <param name="datasource_id"></param>
    /// <returns></returns>
    [HttpGet]
    [ActionName("datasource-check-existing")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> CheckConnectivity(int datasource_id)
    {
        // Read-only load together with parameters; the handler needs the stored connection values.
        var targetDataSource =
            await this.Db.DataSources
            .Include(i => i.Parameters)
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == datasource_id);

        // Existence is checked before access, so an unknown id gets 404 whatever the caller's
        // permissions are.
        if (targetDataSource is null)
        {
            this.Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        // Existing sources need Read access on that exact id, not the type-based Create check used
        // by the JSON-body probes.
        if (!await AccessCheckerFacade.CheckAsync<DataSource, int>(targetDataSource.Id, AllowOperationType.Read))
        {
            this.Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["AccessDenied"].ToString()));
        }

        // The handler is chosen from the loaded entity itself, so the stored type decides which
        // connector runs.
        var ds = this.DataHandlersService.GetEtlDatasourceHandler(targetDataSource);

        try
        {
            // No new values are submitted, so null is passed and the handler relies only on the
            // stored parameters. The Key flag tells success; on failure Value carries the error.
            var result = await ds.CheckConnectivity(null, targetDataSource.Parameters);

            if (result.Key)
            {
                return new JsonResult(new SuccessResponse<string>(this.Localizer["SuccessfulConnection"].ToString()));
            }
            else
            {
                this.Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse<string>(result.Value.Message));
            }
        }
        catch (Exception ex)
        {
            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(ex.Message));
        }
    }

    /// <summary>
    ///     Проверка доступности хранилища данных.
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    [ActionName("datasource-check-dwh")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CheckDataWarehouseConnectivity()
    {
        // SingleAsync requires exactly one source to match the writable-DWH expression; zero or
        // several matches throw before the try block below.
        var dataWarehouseSource = await this.Db.DataSources
            .Include(x => x.Parameters)
            .SingleAsync(DatasourceConditionsHelper.IsWritableDwhExpression);

        // The Read check runs against the DWH source found above.
        if (!await AccessCheckerFacade.CheckAsync<DataSource, int>(dataWarehouseSource.Id, AllowOperationType.Read))
        {
            this.Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["AccessDenied"].ToString()));
        }

        // Uses the default DWH handler rather than one picked by source type.
        var dwh = this.DataHandlersService.GetDefaultDataWarehouseHandler();

        try
        {
            // Same Key/Value contract as the existing-source probe: Key true means connected,
            // otherwise Value.Message becomes the 400 body.
            var result = await dwh.CheckDataWarehouseConnectivity(dataWarehouseSource);
            if (result.Key)
            {
                return new JsonResult(new SuccessResponse<string>(this.Localizer["SuccessfulConnection"].ToString()));
            }
            else
            {
                this.Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse<string>(result.Value.Message));
            }
        }
        catch (Exception ex)
        {
            this.Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse<string>(ex.Message));
        }
    }

    /// <summary>
    ///     Получить коллекцию модификаторов.
    /// </summary>
    /// <param name="model">Ресурсы</param>
    /// <returns>Коллекция модификаторов</returns>
    [HttpPost]
    [ActionName("get-access-modifiers")]
    [TraceEventsCollecting]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAccessModifiers(string[] model)
    {
        // Maps each recognised resource name to its modifier; dynamic values let the JsonResult
        // serialize whatever object is stored.
        var resultData = new Dictionary<string, dynamic>();

        // Формирование модификаторов
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Calculate access modifiers"))
        {
            // Names are handled in request order. A name given twice is added twice, and
            // Dictionary.Add throws on the second one.
            foreach (var name in model)
            {
                var canCreate = false;
                var hasFoundModifier = false;

                // Only "source" and "set" are recognised; any other name leaves hasFoundModifier
                // false and is left out of the response.
                switch (name)
                {
                    case "source":
                        // Builds one stub DataSource per known source type and keeps only those
                        // the caller may create. Any survivor means the caller can create at least
                        // one type, so "source" is marked creatable.
                        canCreate = (await AccessCheckerFacade
                            .WithTrace("Check data source create access")
                            .AddAccessFilterAsync<DataSource, int>(
                                DataHandlerHelper
                                    .GetDataSourceTypes()
                                    .Select(s => new DataSource { DataSourceType = s.Type }),
                                AllowOperationType.Create)).Any();
                        hasFoundModifier = true;
                        break;
                    case "set":
                        // Data sets are checked with one empty stub, so the answer does not depend
                        // on any particular source or owner.
                        canCreate = await AccessCheckerFacade
                            .WithTrace("Check data set create access")
                            .CheckCreateAsync<DataSet, int>(new DataSet());
                        hasFoundModifier = true;
                        break;
                }

                // Only recognised names are added, so the response can hold fewer keys than were
                // asked for.
                if (hasFoundModifier)
                {
                    // Self holds "C" when creation is allowed and an empty string otherwise; the
                    // key is the name the client asked for.
                    resultData.Add(name, new ResourceModifierViewModel
                    {
                        Self = canCreate ? "C" : string.Empty,
                    });
                }
            }
        }

        // A separate trace scope covers building the response, so mapping time is logged apart
        // from the access checks.
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Map access modifiers response"))
        {
            return new JsonResult(resultData);
        }
    }

    /// <summary>
    /// Возвращает список всех файлов с заданным расширением в папке указанного источника
    /// </summary>
    /// <param name="id">Идентификатор источника данных</param>
    /// <param name="datasourceType">Тип источника данных</param>
    /// <returns>Название файлов</returns>
    [HttpGet]
    [ActionName("datasource/{id}/files")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetFiles([FromRoute] int id, DataSourceType datasourceType)
    {
        // Возвращаем 404 ошибку, если тип источника данных отличается от поддерживаемых 
        if (!DataHandlerHelper.GetDataSourceTypes().Where(x => x.DataSourceCategory == DataSourceCategory.File).Select(x => x.Type).Contains(datasourceType))
        {
            // Only types in the File category are allowed; any other type gets 404 before access
            // is checked or the database is touched.
            this.Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["WrongDataSourceType"].ToString()));
        }

        // Access is checked on the route id alone; the requested datasourceType is not matched
        // against the stored source's type.
        if (!await AccessCheckerFacade.CheckAsync<DataSource, int>(id, AllowOperationType.Read))
        {
            this.Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["AccessDenied"].ToString()));
        }

        // Asks for the parameter named file_name that belongs to this source; its value is used as
        // the folder path to scan.
        var dataSources = await _dataSourceParameterRepository.GetAllWhereAsync(new DataSourceParameterRepositoryFilter()
            {
                DataSourceId = new ZaldeTec.Core.Query.Filters.PropertyFilter<int>
                {
                    Equal = id,
                },
                Name = new()
                {
                    Equal = "file_name"
                },
            });

        // This branch leaves Response.StatusCode unchanged and returns an error body.
        if (dataSources.Status == StatusOperation.NotFound)
        {
            return new JsonResult(new ErrorResponse<string>(this.LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        // Uses the value of the first matching file_name parameter as the folder to scan.
        var path = dataSources.Result.FirstOrDefault().Value;
        // Files are always listed through the Folder handler, whatever file type was requested.
        // Only the keys of the file-info entries, the file paths, are kept.
        var dwhFilesInfo = this.DataHandlersService
            .GetFileDataSourceHandler(DataSourceType.Folder)
            .GetFilesInfoInPath(path)
            .Select(x => x.Key);

        // The handler for the requested type is used only for its FileExtensions list, which
        // filters the folder listing.
        var fileHandler = this.DataHandlersService
            .GetFileDataSourceHandler(datasourceType);

        // Keeps paths that contain any of the extensions, ignoring case, and returns only the file
        // names. For example, with the extension ".csv", both "/d/Report.CSV" and "/d/a.csv.bak"
        // pass and come back as "Report.CSV" and "a.csv.bak".
        return new JsonResult(
            DataBodyResponse.Create(
                dwhFilesInfo
                    .Where(x => fileHandler.FileExtensions
                        .Any(y => x.Contains(y, StringComparison.OrdinalIgnoreCase)))
                    .Select(Path.GetFileName)));
    }

    /// <summary>
    ///     Получить коллекцию панелей.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [HttpPost]
    [ActionName("sourceable")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<PagedList<SourceableViewModel>> GetSourceablesAsync(
        SourceablePageRequest request,
        CancellationToken cToken = default)
    {
        // Returns the service's paged list directly. With no IActionResult wrapper, the status is
        // always set by the framework.
        return this.DataSourceService.GetSourceablesAsync(request, cToken);
    }

    /// <summary>
    /// Получить путь до папки из объекта источника
    /// </summary>
    /// <param name="id">Идентификатор источника</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>Путь до папки</returns>
    [HttpGet]
    [ActionName("dataSource/{id}/getFolderPath")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetFolderPathAsync([FromRoute] int id, CancellationToken cToken)
    {
        // The service resolves the folder path for the source id, and ResponseHelper turns the
        // operation status into the HTTP response.
        var result = await this.DataSourceService.GetFolderPathAsync(id, cToken);
        return ResponseHelper.CreateResponse(result);
    }
}
