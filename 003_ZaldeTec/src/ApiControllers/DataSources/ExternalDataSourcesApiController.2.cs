/*
 * Exposes data source operations to external systems under the api/external/v0 route prefix,
 * behind Bearer authentication. Each action only binds its request data and hands it to the
 * same-named method of DataSourcesApiControllerBase, which does the actual work and builds the
 * response. GET and POST share the action name "datasources", and GET and PUT share
 * "datasource/{id}", so the HTTP verb alone selects the method. Cancellation tokens are passed
 * through where the base methods accept one. The data source change call takes none.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSource;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.DataSources
{
    /// <summary>
    /// With ApiController, model binding sources are inferred and invalid models are answered with
    /// a 400 before the action runs. The [action] token in the route is replaced by each
    /// ActionName. So "datasource/{id}" produces a path whose id segment binds to the [FromRoute]
    /// id parameter, for example GET api/external/v0/datasource/5 with id = 5. Requests must carry
    /// a Bearer token and also pass the CheckBlockedTokens attribute before any action runs.
    /// </summary>
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Route("api/external/v0/[action]")]
    [Tags("DataSources External API")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    public sealed class ExternalDataSourcesApiController : DataSourcesApiControllerBase
    {
        #region Constructor
        /// <summary>
        /// Forwards all thirteen injected services to the base constructor and keeps no state of
        /// its own. The base takes them in a different order from this signature, so new parameters
        /// must be placed by the base's order, not this list's. The localizer and logger are typed
        /// for DataSourcesApiController rather than this class, so they share that controller's
        /// resources and log category.
        /// </summary>
        public ExternalDataSourcesApiController(
            ZaldeTecDatabaseContext db,
            IDataSourceService dataSourceService,
            IAccessCheckerFacade accessCheckerFacade,
            ISubDatasetsService subDatasetsService,
            IResourceService resourceService,
            IStringLocalizer<SharedResource> localizerShared,
            IAuditService auditService,
            IDataHandlersService dataHandlersService,
            IStringLocalizer<DataSourcesApiController> localizer,
            ILogger<DataSourcesApiController> logger,
            IResourceMediator resourceMediator,
            IPublisherFactory publisherFactory,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager) : base(db,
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
        }

        #endregion

        /// <summary>
        /// Возвращает доступные хэндлеры для Источников данных
        /// </summary>
        [HttpGet]
        [ActionName("datasource-types")]
        [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(IEnumerable<DataSourceTypeViewModel>), (int)HttpStatusCode.BadRequest)]
        public Task<IActionResult> GetDataSourceTypesAsync() => base.GetDataSourceTypesAsync();

        /// <summary>
        /// Вернуть все доступные источники данных для внешней системы.
        /// </summary>
        /// <returns>Список источников данных.</returns>
        [HttpGet]
        [ActionName("datasources")]
        [ProducesResponseType(typeof(IEnumerable<DataSourceViewModel>), (int)HttpStatusCode.OK)]
        public Task<IActionResult> GetAllDataSources(CancellationToken cToken) => base.GetAllDataSources(cToken);


        /// <summary>
        /// Вернуть все доступные источники данных для внешней системы постранично
        /// </summary>
        /// <returns>Постранично список источников данных.</returns>
        [HttpPost]
        [ActionName("datasources")]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        public Task<IActionResult> GetAllDataSourcesPaginator([FromBody] DataSourcePageRequest input, CancellationToken cToken) 
            => base.GetAllDataSourcesPaginator(input, cToken); 

        /// <summary>
        /// Получить источник данных для внешней системы.
        /// </summary>
        /// <returns>Источник данных.</returns>
        [HttpGet]
        [ActionName("datasource/{id}")]
        public Task<IActionResult> GetDataSourceByIdAsync([FromRoute] int id, CancellationToken cToken = default)
            => base.GetDataSourceByIdAsync(id, cToken);

        /// <summary>
        /// Изменение источника данных для внешней системы на основе Id.
        /// </summary>
        /// <param name="dataSourceParameters">Параметры, после создания источника данных.</param>
        [HttpPut]
        [ActionName("datasource/{id}")]
        public Task<IActionResult> ChangeDataSource([FromBody] CreateOrChangeDataSourceViewModel dataSourceParameters, [FromRoute] int id)
            => base.ChangeDataSource(dataSourceParameters, id);
    }
}
