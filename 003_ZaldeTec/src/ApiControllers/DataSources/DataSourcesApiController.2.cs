/*
 * Exposes the data-source HTTP endpoints under the api/v0 route. These cover listing and paging
 * sources, create, change and delete, parameter descriptions per source type, table-name lookup,
 * connection checks for new, stored and warehouse sources, create-access flags and file listing
 * for file sources. Many actions forward straight to the base controller or to the data-source
 * service. The rest build their responses here from the database context, the resource service's
 * access checks and the handlers returned by the data-handlers service. The two checks for unsaved
 * sources share one sequence: verify create access, read the source type and params from raw JSON,
 * optionally load stored parameters by datasource_id, confirm the required parameters are present,
 * then call the handler.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Spreadsheets;
using ZaldeTec.Localizations;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.DataModelModule;
using ZaldeTec.Repositories.Implementation.DataSource;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.ParameterWithLocalization;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Responses.OData;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.SettingsFile;
using ZaldeTec.ViewModels.Etl.Sourceable;
using Microsoft.Extensions.Options;
using ZaldeTec.ViewModels.Error;
using ZaldeTec.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Core.Responses;
using ZaldeTec.ViewModels.DataHandler;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;

namespace ZaldeTec.ApiControllers.DataSources;

/// <summary>
/// Every action needs a bearer token and passes the blocked-token check. The route template puts
/// each action's ActionName directly after api/v0, so GetFiles, for example, answers at
/// api/v0/datasource/{id}/files.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("DataSources API")]
[ApiController]
public sealed class DataSourcesApiController : DataSourcesApiControllerBase
{
    /// <summary>
    /// Warehouse service used by GetAppDataSources to fetch the read-write warehouse source that is
    /// appended to its list.
    /// </summary>
    private IDwhService dwhService;
    /// <summary>
    /// Repository used by GetFiles to look up a source's stored file_name parameter.
    /// </summary>
    private readonly IDataSourceParameterRepository _dataSourceParameterRepository;

    /// <summary>
    /// Passes the shared dependencies to the base controller and keeps only the warehouse service
    /// and the parameter repository for this class's own actions.
    /// </summary>
    public DataSourcesApiController(ZaldeTecDatabaseContext db,
        IDataSourceService dataSourceService,
        IDataHandlersService dataHandlersService,
        ISubDatasetsService subDatasetsService,
        IStringLocalizer<DataSourcesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IResourceService resourceService,
        IAuditService auditService,
        IResourceMediator resourceMediator,
        IDataSourceParameterRepository dataSourceParameterRepository,
        IAccessCheckerFacade accessCheckerFacade,
        ILogger<DataSourcesApiController> logger,
        IDwhService dwhService,
        IPublisherFactory publisherFactory,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
        : base(db,
            dataSourceService,
            dataHandlersService,
            subDatasetsService,
            localizer,
            localizerShared,
            resourceService,
            auditService,
            resourceMediator,
            accessCheckerFacade,
            logger,
            publisherFactory,
            transactionManager)
    {
        this.dwhService = dwhService;
        this._dataSourceParameterRepository = dataSourceParameterRepository;
    }

    /// <summary>
    /// Возвращает информацию об имеющихся в наличии источниках данных
    /// </summary>
    [HttpGet]
    [ActionName("datasources")]
    [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), StatusCodes.Status200OK)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetAllDataSources(CancellationToken cToken)
        => base.GetAllDataSources(cToken);

    /// <summary>
    /// Lists the sources behind the data sets the caller may read, limited to sources that have at
    /// least one direct data set, plus the writable warehouse. The warehouse comes first and the
    /// rest are ordered by name.
    /// </summary>
    [Obsolete("Эндпоинт устарел, используйте /data-model/sources/list")]
    [HttpGet]
    [ActionName("appdata-datasources")]
    [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), StatusCodes.Status200OK)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAppDataSources(CancellationToken cToken)
    {
        // Starts from all data sets and lets the resource service narrow the query to those the
        // user may read. The source list below is therefore derived from accessible data sets, not
        // from permissions on the sources themselves.
        var query = Db.DataSets.AsQueryable();
        query = await ResourceService.GetAccessibleResources(
            User, ResourceType.DataSet, query,
            ZaldeTecOperations.Read, cToken);

        // Each source id appears once, even when several accessible data sets share a source.
        var dataSourceIds = await query
            .Select(x => x.DataSourceId)
            .Distinct()
            .ToListAsync();

        // Warehouse sources are excluded here, so the warehouse enters the list only through the
        // service call below. Data sets are included because the removal step and the flags below
        // inspect them.
        var dataSources = await Db.DataSources
            .Include(x => x.DataSets)
            .Where(x => dataSourceIds.Contains(x.Id)
                        && x.Category != DataSourceCategory.Dwh)
            .AsNoTracking()
            .ToListAsync(cToken);

        // The warehouse is appended only when at least one accessible source was found; with no
        // accessible data sets the result is an empty list.
        if (dataSources is {Count:>0} && !dataSources.Select(s => s.Category).Contains(DataSourceCategory.Dwh))
        {
            var dwh = await dwhService.GetDwhReadAndWriteAsync(cToken);
            dataSources.Add(dwh);
        }

        // The && binds tighter than ||, so a source is dropped when its data sets are loaded and
        // none is direct, or when it is a read-only warehouse. All is true for an empty
        // collection, so a loaded but empty data-set list is dropped too, while a null DataSets
        // survives the first test.
        dataSources.RemoveAll(dataSource => 
            dataSource.DataSets != null 
            && dataSource.DataSets.All(dset => !dset.IsDirect) 
            || dataSource.IsReadOnlyDwh());

        // Example: sources Beta and Alpha plus the warehouse come out as warehouse, Alpha, Beta,
        // because OrderByDescending on a bool puts true first. The two flags report whether any
        // direct or any non-direct data set exists, and both are false when DataSets is null.
        var result = dataSources
            .Select(s => new DataSourceViewModel
            {
                Id = s.Id,
                Name = s.Name,
                Description = s.Description,
                Type = s.DataSourceType.GetEnumDescriptionOrName(),
                Category = (int)s.Category,
                HasDirectDataSets = s.DataSets?.Any(ds => ds.IsDirect) ?? false,
                HasLoadableDataSets = s.DataSets?.Any(ds => !ds.IsDirect) ?? false
            })
            .ToList()
            .OrderByDescending(x=> x.Category == (int)DataSourceCategory.Dwh)
            .ThenBy(x=> x.Name)
            .ToList();

        return Ok(result);
    }

    /// <summary>
    /// Paged variant: the service applies the filtering and paging in the request, and
    /// ResponseHelper turns its operation result into the HTTP response.
    /// </summary>
    [HttpPost]
    [ActionName("data-model/sources/list")]
    [ProducesResponseType(typeof(PagedList<DataSourceViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetPaginatedDataSources(
        [FromBody] DataSourcePageRequest input,
        CancellationToken cToken = default)
    {
        var paginatedDataSources = await DataSourceService.GetPaginatedDataSourcesAsync(input, cToken);
        return ResponseHelper.CreateResponse(paginatedDataSources);
    }

    /// <summary>
    /// Возвращает информацию об имеющихся в наличии источниках данных
    /// </summary>
    [HttpPost]
    [ActionName("datasources")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetAllDataSourcesPaginator(
        [FromBody] DataSourcePageRequest input, 
        CancellationToken cToken)
        => base.GetAllDataSourcesPaginator(input, cToken);

    /// <summary>
    /// Получает детальную информацию об источнике данных с заданным id
    /// </summary>
    [HttpGet]
    [ActionName("datasource/{id}")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetDataSourceByIdAsync(
        [FromRoute] int id, 
        CancellationToken cToken = default)
        => base.GetDataSourceByIdAsync(id, cToken);

    /// <summary>
    /// Creates a source through the service for the current user and maps the operation status to a
    /// response. Complete returns the result with 200, Error returns the exception message with
    /// 400, AccessDenied returns 403, and any other status falls through to 404 with the localized
    /// not-found text.
    /// </summary>
    [HttpPost]
    [ActionName("datasource")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateDataSource(
        [FromBody] CreateOrChangeDataSourceViewModel dataSourceParameters)
    {
        var resultOperationCreate = await DataSourceService.CreateDataSourceAsync(dataSourceParameters, User);

        return resultOperationCreate.Status switch
        {
            StatusOperation.Complete => Ok(resultOperationCreate.Result),
            StatusOperation.Error => BadRequest(new ErrorResponse
                (
                    resultOperationCreate.Exception.Message
                )
            ),
            StatusOperation.AccessDenied => new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()))
            {
                StatusCode = (int)System.Net.HttpStatusCode.Forbidden
            },
            _ => new JsonResult(new ErrorResponse(Localizer["NotFound"].ToString()))
            {
                StatusCode = (int)System.Net.HttpStatusCode.NotFound
            },
        };
    }

    /// <summary>
    /// Updates the source given by the route id; the work is done in the base controller.
    /// </summary>
    [HttpPut]
    [ActionName("datasource/{id}")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> ChangeDataSource(
        [FromBody] CreateOrChangeDataSourceViewModel dataSourceParameters,
        [FromRoute] int id)
        => base.ChangeDataSource(dataSourceParameters, id);

    /// <summary>
    /// Deletes the source given by the datasource_id query value; the work is done in the base
    /// controller.
    /// </summary>
    [HttpDelete]
    [ActionName("datasource")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<JsonResult> DeleteDataSource(
        int datasource_id)
        => base.DeleteDataSource(datasource_id);

    /// <summary>
    /// Получает все возможные типы источников данных
    /// </summary>
    [HttpGet]
    [ActionName("datasource-types")]
    [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), StatusCodes.Status400BadRequest)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetDataSourceTypesAsync()
        => base.GetDataSourceTypesAsync();

    /// <summary>
    /// Получает имена параметров и типы, актуальные для данного типа источника данных
    /// </summary>
    [HttpGet]
    [ActionName("datasource-params")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public IActionResult GetDataSourceParametersByType(DataSourceType sourcetype)
    {
       
        // Only the INI-file exception is turned into a 400 here; any other exception from the
        // handler propagates out of the action.
        try
        {
            // Projects the handler's parameter descriptors to name, localized name, type, required
            // flag and options, which is what a client needs to build the connection form for the
            // chosen type.
            var query = DataHandlersService
                .GetDataSourceHandler(sourcetype)
                .GetDataSourceParameters()
                .Select(s => new
                {
                    Name = s.Name,
                    LocalizedName = s.LocalizedName,
                    Type = s.Type,
                    Required = s.Required,
                    Options = s.Options
                }).ToArray();

            return Ok(query);
        }
        catch (OdbLinuxFileIniException)
        {
            return BadRequest(new ErrorResponse(Localizer["OdbLinuxFileIniException"].ToString()));
        }
    }

    /// <summary>
    /// Получает список таблиц заданного источника данных по его параметрам и по типу
    /// </summary>
    [HttpPost]
    [ActionName("datasource-checktables")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CheckDataSourceTableName(
        [FromBody] JsonElement dataSourceParameters)
    {
        // Table listing is gated on the right to create sources, not on access to any particular
        // existing source.
        if (!await ResourceService.IsResourceCreationAccessible(
            User,ResourceType.DataSource))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
        }

        // The result of TryGetProperty is not checked; a missing or unrecognized type is rejected
        // by the enum parsing further down.
        dataSourceParameters.TryGetProperty("datasource_type_id", out JsonElement datasourceTypeProperty);
        var datasourceTypeIdString = datasourceTypeProperty.ToString();

        // A missing params property leaves the element's kind Undefined. The check below therefore
        // returns 400 both when params is absent and when it is not a JSON object.
        var parametersSpecified =
            dataSourceParameters.TryGetProperty("params", out JsonElement parametersProperty);
        if (parametersProperty.ValueKind != JsonValueKind.Object)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(
                LocalizerShared["WrongObjectFormat", "params"].ToString()));
        }

        var parametersProperties = parametersSpecified
            ? parametersProperty.EnumerateObject().ToArray()
            : Array.Empty<JsonProperty>();

        // Values are taken as text: a string gives its content, while a number such as 5432 gives
        // its JSON text "5432". Duplicate property names make ToDictionary throw, and in this
        // action that happens outside any try block.
        var fieldParameters = parametersProperties
            .ToDictionary(k => k.Name, v => v.Value.ToString());

        // TryParse accepts a member name or any numeric string, so IsDefined is needed to reject
        // numbers that match no member. For example, "999" parses but fails the second test and
        // yields 400.
        if (!Enum.TryParse(datasourceTypeIdString, out DataSourceType datasourcetype) ||
            !Enum.IsDefined(typeof(DataSourceType), datasourcetype))
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(
                LocalizerShared["WrongEnumFormat", "datasource_type_id"].ToString()));
        }

        // When datasource_id names an existing source, its stored parameters are loaded and passed
        // to the handler along with the new values. A missing, non-numeric or unknown id leaves
        // this null, and the request is treated as a new source.
        List<DataSourceParameter>? previousDataSourceParameters = null;
        var dataSourceIdProperty = dataSourceParameters.TryGetProperty("datasource_id", out JsonElement v);
        if (dataSourceIdProperty && int.TryParse(v.ToString(), out int dataSourceId))
        {
            var dataSource = await Db.DataSources
                .Include(i => i.Parameters)
                .FirstOrDefaultAsync(f => f.Id == dataSourceId);
            
            if (dataSource != null)
            {
                previousDataSourceParameters = dataSource.Parameters;
            }
        }
       
        // This action takes its handler from the REST API handler lookup, while CheckConnectivity
        // below uses the general data-source handler lookup for the same type.
        var handler = DataHandlersService.GetRestAPIDataSourceHandler(datasourcetype);
        var requiredParameters = handler.GetDataSourceParameters().Where(w => w.Required);

        // For an existing source, required parameters marked encrypted are not demanded in the
        // request, because the stored parameters are handed to the handler.
        if (previousDataSourceParameters != null)
        {
            requiredParameters = requiredParameters.Where(w => !w.IsEncrypted);
        }

        var parameterNames = requiredParameters.Select(s => s.Name).ToArray();

        // The ContainsKey test runs first and || short-circuits, so the indexer in the second test
        // runs only once every required name is present. A present but empty value also fails.
        // Example: with required host and port, {host: "db"} fails on the missing port.
        if (!parameterNames.All(a => fieldParameters.ContainsKey(a)) ||
            parameterNames.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(
                Localizer["RequiredFieldsAreNotSpecified"].ToString()));
        }

        // Any exception from the handler is answered with 400 and the exception's message.
        try
        {
            var results = await handler.GetTableName(fieldParameters, previousDataSourceParameters);
            // The table names are returned wrapped in an object under TableNames.
            return Ok(new { TableNames = results });
        }
        catch (Exception e)
        {
            return BadRequest(new ErrorResponse(e.Message));
        }
    }

    /// <summary>
    /// Проверяет возможность соединения с созданным источником данных по его типу и параметрам
    /// </summary>
    [HttpPost]
    [ActionName("datasource-check")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> CheckConnectivity(
        [FromBody] JsonElement dataSourceParameters)
    {
        // Unlike the table lookup, the whole body, including JSON parsing and the database read,
        // runs inside the try, so every exception is logged and answered with 400.
        try
        {
            if (!await ResourceService.IsResourceCreationAccessible(
                User, ResourceType.DataSource))
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            dataSourceParameters.TryGetProperty("datasource_type_id", out JsonElement datasourceTypeProperty);
            var datasourceTypeIdString = datasourceTypeProperty.ToString();

            var parametersSpecified =
                dataSourceParameters.TryGetProperty("params", out JsonElement parametersProperty);
            if (parametersProperty.ValueKind != JsonValueKind.Object)
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return new JsonResult(new ErrorResponse(
                    LocalizerShared["WrongObjectFormat", "params"].ToString()));
            }

            var parametersProperties = parametersSpecified
                ? parametersProperty.EnumerateObject().ToArray()
                : Array.Empty<JsonProperty>();

            // Same parsing as the table lookup, but here a duplicate params key ends in the catch
            // block and becomes a 400.
            var fieldParameters = parametersProperties
                .ToDictionary(k => k.Name, v => v.Value.ToString());

            if (!Enum.TryParse(datasourceTypeIdString, out DataSourceType datasourcetype) ||
                !Enum.IsDefined(typeof(DataSourceType), datasourcetype))
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return new JsonResult(new ErrorResponse(
                    LocalizerShared["WrongEnumFormat", "datasource_type_id"].ToString()));
            }

            // Same rule as the table lookup: a valid datasource_id of an existing source makes the
            // check use the stored parameters and relaxes encrypted required fields.
            var dataSourceIdProperty = dataSourceParameters.TryGetProperty("datasource_id", out JsonElement v);
            List<DataSourceParameter>? previousDataSourceParameters = null;
            if (dataSourceIdProperty && int.TryParse(v.ToString(), out int dataSourceId))
            {
                var dataSource = await Db.DataSources
                    .Include(i => i.Parameters)
                    .FirstOrDefaultAsync(f => f.Id == dataSourceId);
                if (dataSource != null)
                {
                    previousDataSourceParameters = dataSource.Parameters;
                }
            }

            var handler = DataHandlersService.GetDataSourceHandler(datasourcetype);
            var requiredParameters = handler.GetDataSourceParameters().Where(w => w.Required);

            if (previousDataSourceParameters != null)
            {
                requiredParameters = requiredParameters.Where(w => !w.IsEncrypted);
            }

            var parameterNames = requiredParameters.Select(s => s.Name).ToArray();

            if (!parameterNames.All(a => fieldParameters.ContainsKey(a)) ||
                parameterNames.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return new JsonResult(new ErrorResponse(
                    Localizer["RequiredFieldsAreNotSpecified"].ToString()));
            }

            // The handler returns a success flag and, on failure, an exception whose message
            // becomes the 400 body. Exceptions it throws instead are handled by the catch below.
            var (isSuccess, ex) = await handler.CheckConnectivity(fieldParameters, previousDataSourceParameters);

            if (isSuccess)
            {
                return new JsonResult(new SuccessResponse(Localizer["SuccessfulConnection"].ToString()));
            }
            else
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return new JsonResult(new ErrorResponse(ex.Message));
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e,"An error occurred while data source check connectivity.");
            
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(e.Message));
        }
    }

    /// <summary>
    /// Проверяет возможность соединения с источником данных по его идентификатору
    /// </summary>
    [HttpGet]
    [ActionName("datasource-check-existing")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> CheckConnectivity(
        int datasource_id)
    {
        // Checks a stored source: the entity is read without tracking together with its
        // parameters. A nonexistent id gives 404, and a user who may not read the source gets 403.
        var targetDataSource = await Db.DataSources
            .AsNoTracking()
            .Include(i => i.Parameters)
            .FirstOrDefaultAsync(f => f.Id == datasource_id);

        if (targetDataSource is null)
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return new JsonResult(new ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        if (!await ResourceService.IsResourceAccessible(
            User, ResourceType.DataSource, targetDataSource.Id.ToString(),
            ZaldeTecOperations.Read))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
        }

        // The handler is chosen from the stored entity itself rather than from a type supplied in
        // the request.
        var handler = DataHandlersService.GetEtlDatasourceHandler(targetDataSource);
        try
        {
            // The entity already holds all its parameters, so null is passed for request values
            // and the stored list is passed as the previous parameters.
            var (isSuccess, ex) = await handler.CheckConnectivity(null, targetDataSource.Parameters);

            if (isSuccess)
            {
                return new JsonResult(new SuccessResponse(Localizer["SuccessfulConnection"].ToString()));
            }

            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(ex.Message));
        }
        catch (Exception e)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(e.Message));
        }
    }

    /// <summary>
    /// Проверяет возможность соединения с хранилищем данных
    /// </summary>
    [HttpPost]
    [ActionName("datasource-check-dwh")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CheckDataWarehouseConnectivity()
    {
        // SingleAsync throws unless exactly one source matches the writable-warehouse condition.
        // That call sits outside the try, so such an exception is not turned into a 400 by this
        // action.
        var dataWarehouseSource = await Db.DataSources
            .Include(s => s.Parameters)
            .SingleAsync(DatasourceConditionsHelper.IsWritableDwhExpression);

        if (!await ResourceService.IsResourceAccessible(
            User, ResourceType.DataSource, dataWarehouseSource.Id.ToString(),
            ZaldeTecOperations.Read))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
        }
        
        // The default warehouse handler checks the loaded source. Its result pairs a success flag
        // in Key with an exception in Value, whose message is returned on failure.
        var dataWarehouseHandler = DataHandlersService.GetDefaultDataWarehouseHandler();
        try
        {
            var result = await dataWarehouseHandler.CheckDataWarehouseConnectivity(dataWarehouseSource);

            if (result.Key)
            {
                return new JsonResult(new SuccessResponse(Localizer["SuccessfulConnection"].ToString()));
            }
            else
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return new JsonResult(new ErrorResponse(result.Value.Message));
            }
        }
        catch (Exception e)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(e.Message));
        }
    }

    /// <summary>
    /// Возвращает модификаторы доступа ресурсов
    /// </summary>
    [HttpPost]
    [ActionName("get-access-modifiers")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAccessModifiers(string[] model)
    {
        // Each requested name maps to an object whose Self is "C" when the user may create that
        // resource kind and empty otherwise. Only "source" and "set" are recognized, and other
        // names are skipped. Example: ["source", "other"] gives {source: {Self: "C"}} for a user
        // allowed to create sources.
        Dictionary<string, object> resultData = new();

        foreach (var name in model)
        {
            var createAccess = false;
            var isResource = false;

            switch (name)
            {
                case "source":
                    createAccess = await AccessCheckerFacade.CheckAsync<DataSource, int>(
                        AllowOperationType.Create);
                    isResource = true;
                    break;
                case "set":
                    createAccess = await AccessCheckerFacade.CheckAsync<DataSet, int>(
                        AllowOperationType.Create);
                    isResource = true;
                    break;
            }

            if (isResource)
            {
                // Dictionary.Add throws on a repeated key, so a request that lists "source" twice
                // fails at this point.
                resultData.Add(name,
                    new ResourceModifierViewModel()
                    {
                        Self = createAccess ? "C" : string.Empty
                    });
            }
        }

        return new JsonResult(resultData);
    }

    /// <summary>
    /// Получает файлы внутри источника выбранного типа
    /// </summary>
    [HttpGet]
    [ActionName("datasource/{id}/files")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetFiles(
        [FromRoute]int id, DataSourceType datasourceType)
    {
        // Only types in the file-source category are accepted. Any other type returns 404 before
        // the access check runs.
        if (!DataHandlerHelper.GetDataSourceTypes()
            .Where(x=> x.DataSourceCategory == DataSourceCategory.FileSource)
            .Select(x=> x.Type)
            .Contains(datasourceType))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return new JsonResult(new ErrorResponse(LocalizerShared["WrongDataSourceType"].ToString()));
        }

        if (!await ResourceService.IsResourceAccessible(
            User, ResourceType.DataSource, id.ToString(),
            ZaldeTecOperations.Read))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
        }

        // The folder path of the source is stored as its file_name parameter, looked up by source
        // id and parameter name.
        var model = await _dataSourceParameterRepository.GetAllWhereAsync(
            new DataSourceParameterRepositoryFilter()
            {
                DataSourceId = new(){Equal = id},
                Name = new(){Equal = "file_name"}
            });

        // A failed repository call is answered with the localized not-found error message.
        if (model.Status == ZaldeTec.Core.Operations.StatusOperation.Failed)
        {
            return new JsonResult(new ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        // Files are always listed through the Folder handler, whatever type was requested. The
        // requested type only supplies the extensions used to filter the listing.
        var resultPath = model.Result.FirstOrDefault()!.Value;
        var filesInPath = DataHandlersService.GetFileDataSourceHandler(DataSourceType.Folder)
            .GetFilesInfoInPath(resultPath).Select(x=> x.Key);

        // The filter is a substring test: if the handler lists ".csv", both "a.csv" and
        // "a.csv.bak" pass. Only the file-name part of each matching path is returned, wrapped by
        // DataBodyResponse.
        var fileHandler = DataHandlersService.GetFileDataSourceHandler(datasourceType);
        return new JsonResult(DataBodyResponse.Create(filesInPath
            .Where(x => fileHandler.FileExtensions.Any(y => x.Contains(y)))
            .Select(Path.GetFileName)));
    }

    /// <summary>
    /// Возвращает идентификаторы и сводную информацию об ресурсах
    /// которые могут использоваться в качестве источника данных
    /// </summary>
    [HttpPost]
    [ActionName("sourceable")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<PagedList<SourceableViewModel>> GetSourceablesAsync(
        SourceablePageRequest request, CancellationToken cToken = default)
        => DataSourceService.GetSourceablesAsync(request, cToken);

    /// <summary>
    /// Возвращает иерархический путь к папке файлового источника данных.
    /// </summary>
    [HttpGet]
    [ActionName("dataSource/{id}/getFolderPath")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetFolderPathAsync(
        [FromRoute] int id,
        CancellationToken cToken)
    {
        // The service resolves the hierarchical folder path for the source id, and ResponseHelper
        // converts its operation result into the HTTP response.
        return ResponseHelper.CreateResponse(await DataSourceService.GetFolderPathAsync(id, cToken));
    }
} 
