/*
 * Exposes data-source operations under an external, versioned route by delegating each action to
 * the shared base controller and reshaping its successful results into external response types.
 * Each action calls the base method of the same name, then pattern-matches the returned action
 * result. Only a result of the expected kind and value type is mapped. Any other result, such as
 * an error or not-found result from the base, is returned unchanged. Requests are also converted
 * from external to internal shapes before delegation where a body is accepted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSource.External.GetDataSources;
using ZaldeTec.ViewModels.DataSource.External.GetDataSourceTypes;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources;
using ZaldeTec.ViewModels.DataSource.External.PutDataSource;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.ViewModels.DataSource.External.GetDataSource;
using ExternalDataSourceDetailsResponse = ZaldeTec.ViewModels.DataSource.External.GetDataSource.ExternalDataSourceDetailsResponse;

namespace ZaldeTec.ApiControllers.DataSources;

/// <summary>
/// The [action] token is replaced by each action's ActionName, so "datasource/{id}" yields the
/// route api/external/v0/datasource/{id} with id bound from the path. GET and POST "datasources"
/// share one path and differ only by HTTP verb.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("DataSources External API")]
[ApiController]
public sealed class ExternalDataSourcesApiController(
    ZaldeTecDatabaseContext db,
    IDataSourceService dataSourceService,
    IAccessCheckerFacade accessCheckerFacade,
    ISubDatasetsService subDatasetsService,
    IStringLocalizer<SharedResource> localizerShared,
    IAuditService auditService,
    IDataHandlersService dataHandlersService,
    IStringLocalizer<DataSourcesApiController> localizer,
    ILogger<DataSourcesApiController> logger,
    IPublisherFactory publisherFactory,
    ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
    : DataSourcesApiControllerBase(db, dataSourceService, dataHandlersService, subDatasetsService,
        localizer, localizerShared, auditService, accessCheckerFacade, logger, publisherFactory, transactionManager)
{
    [HttpGet]
    [ActionName("datasource-types")]
    [ProducesResponseType(typeof(IEnumerable<ExternalDataSourceTypeResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(IEnumerable<ExternalDataSourceTypeResponse>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> GetDataSourceTypesAsync()
    {
        // The explicit base call is required because this method has the same name and signature.
        // Without it the call would resolve to this method and recurse.
        var internalResult = await base.GetDataSourceTypesAsync();

        // Only a 200 result carrying view models is mapped. Any other status or value type falls
        // through to the final return.
        if (internalResult is OkObjectResult { Value: IEnumerable<DataSourceTypeViewModel> dataSourceTypeViewModels })
        {
            // Select is lazy, so each item is mapped when the response is serialized, not here.
            return Ok(dataSourceTypeViewModels.Select(type =>
                ExternalDataSourceTypeResponseMapper.ToExternalDataSourceTypeResponse(type)
                ));
        }

        return internalResult;
    }
    
    [HttpGet]
    [ActionName("datasources")]
    [ProducesResponseType(typeof(IEnumerable<ExternalDataSourceResponse>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAllDataSources(CancellationToken cToken)
    {
        var internalResult = await base.GetAllDataSources(cToken);

        if (internalResult is OkObjectResult
            {
                Value: IEnumerable<DataSourceViewModel> dataSourceTypeViewModels
            })
        {
            return Ok(dataSourceTypeViewModels.Select(source =>
                ExternalDataSourceResponseMapper.ToExternalDataSourceResponse(source)
            ));
        }

        return internalResult;
    }
    
    /// <summary>
    /// Paging uses POST so the page request can travel in the JSON body. The body is converted to
    /// the internal page request before the base query runs.
    /// </summary>
    [HttpPost]
    [ActionName("datasources")]
    [ProducesResponseType(typeof(ExternalDataSourcePageResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> GetAllDataSourcesPaginator([FromBody] ExternalDataSourcePageRequest input,
        CancellationToken cToken)
    {
        var internalResult = await base.GetAllDataSourcesPaginator(input.ToDataSourcePageRequest(), cToken);

        if (internalResult is OkObjectResult { Value: PagedList<DataSourceViewModel> dataSourcePagedList })
        {
            return Ok(dataSourcePagedList.ToExternalDataSourcePageResponse());
        }

        return internalResult;
    }

    [HttpGet]
    [ActionName("datasource/{id}")]
    [ProducesResponseType(typeof(ExternalDataSourceDetailsResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetDataSourceByIdAsync([FromRoute] int id,
        CancellationToken cToken = default)
    {
        var internalResult = await base.GetDataSourceByIdAsync(id, cToken);

        // The base must return this exact view model type in an OkObjectResult for the details
        // mapping to apply.
        if (internalResult is OkObjectResult { Value: GetDataSourceViewModel dataSourceViewModel })
        {
            return Ok(dataSourceViewModel.ToExternalDataSourceDetailsResponse());
        }
        
        return internalResult;
    }

    [HttpPut]
    [ActionName("datasource/{id}")]
    [ProducesResponseType(typeof(ExternalDataSourceChangeResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> ChangeDataSourceAsync(
        [FromBody] ExternalDataSourceChangeRequest dataSourceParameters,
        [FromRoute] int id,
        CancellationToken cancellationToken = default)
    {
        var internalResult =
            await base.ChangeDataSourceAsync(dataSourceParameters.ToChangeDataSourceRequest(), id, cancellationToken);

        // The base reports a successful change as a JsonResult wrapping a SuccessResponse rather
        // than an OkObjectResult, so this action matches on that shape instead.
        if (internalResult is JsonResult
            {
                Value: SuccessResponse success
            })
        {
            // The new JsonResult sets no status code, so any StatusCode on the base result is not
            // copied over.
            return new JsonResult(success.ToExternalDataSourceChangeResponse());
        }
        
        return internalResult;
    }
}
