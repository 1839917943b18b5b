/*
 * Publishes a bearer-authenticated subset of the admin operations under the route prefix
 * api/external/v0/admin. Each action binds its JSON body, plus a cancellation token where one is
 * declared, and passes them to the same-named method on AdminApiControllerBase, returning that
 * task unchanged. The constructor likewise hands every injected service straight to the base
 * class, so data access, state and response shaping all live there. The attributes on each action
 * add only routing, response-type documentation and access metadata; none of the actions adds
 * logic of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Relations;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ApiControllers.AdminApi.Admin
{
    /// <summary>
    /// These class-level attributes apply to every action below. [ApiController] answers with HTTP
    /// 400 before the action runs when binding or validating a [FromBody] argument fails.
    /// [Consumes] makes requests with a non-JSON content type fail with 415, and [Authorize]
    /// accepts only the Bearer scheme. The route prefix is joined with each action's own template,
    /// so create-application is reached at POST api/external/v0/admin/create-application.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/external/v0/admin")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("External Admin API")]
    public class ExternalAdminApiController : AdminApiControllerBase
    {
        #region Constructor

        /// <summary>
        /// Receives the full set of services the base controller needs and forwards them in the
        /// same order without storing any of them here. traceEventsLogger defaults to null, so the
        /// controller can still be built when no trace logger is available, and the base then
        /// receives that null as is.
        /// </summary>
        public ExternalAdminApiController(
            ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext db,
            IStringLocalizer<ZaldeTec.ApiControllers.Applications.ApplicationsApiController> localizer,
            IStringLocalizer<ZaldeTec.ApiControllers.Directories.DirectoriesApiController> directoriesLocalizer,
            IStringLocalizer<AdminApiController> adminLocalizer,
            IStringLocalizer<ZaldeTec.ApiControllers.Models.ModelsApiController> modelLocalizer,
            IAuditService auditService,
            IStringLocalizer<SharedResource> localizerShared,
            ApplicationManagerService applicationManagerService,
            UsersService usersService,
            FilesService filesService,
            IAdminAccessRelationshipsService accessService,
            Microsoft.AspNetCore.Mvc.Infrastructure.IActionDescriptorCollectionProvider actionDescriptorCollectionProvider,
            IPersistentDataService persistentDataService,
            ILogStoragesService logStoragesService,
            ILicensesService licensesService,
            IHistoryLogStorageSizesService historyLogStorageSizesService,
            AutoMapper.IMapper mapper,
            ZaldeTec.Services.RepositoryService.DashboardService dashboardService,
            IDataSetsService dataSetsService,
            Microsoft.Extensions.Logging.ILogger<AdminApiControllerBase> logger,
            Services.AppModels.Proxy.ModelRelationshipsAdminServiceProxy modelRelationshipsService,
            IAccessAuditor accessAuditor,
            ZaldeTec.Core.QueryLogs.ITraceEventsLogger<ZaldeTec.Core.QueryLogs.TraceEventsLog> traceEventsLogger = null)
            : base(
                  db,
                  localizer,
                  directoriesLocalizer,
                  adminLocalizer,
                  modelLocalizer,
                  auditService, 
                  localizerShared, 
                  applicationManagerService,
                  usersService,
                  filesService,
                  accessService,
                  actionDescriptorCollectionProvider, 
                  persistentDataService,
                  logStoragesService,
                  licensesService,
                  historyLogStorageSizesService,
                  mapper,
                  dashboardService,
                  dataSetsService,
                  logger, 
                  modelRelationshipsService,
                  accessAuditor,
                  traceEventsLogger)
        {
        }

        #endregion

        #region ExternalProductServices

        /// <summary>
        /// Create application endpoint
        /// </summary>
        /// <param name="applicationModel">ApplicationModel which is needed to create new application</param>
        /// <returns>Operation result</returns>
        [HttpPost("create-application")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> CreateApplication([FromBody] AdminCreateApplicationViewModel applicationModel)
        {
            // The explicit base. qualifier is required. This class declares an applicable method
            // of the same name, so an unqualified call would resolve to this method and recurse
            // until the stack overflows. The same holds for every forwarding action below.
            return base.CreateApplication(applicationModel);
        }

        /// <summary>
        /// Endpoint for duplicate application
        /// </summary>
        /// <param name="model">Duplicating application view model</param>
        [HttpPost("duplicate-application")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Duplicate)]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> DuplicateApplicationAsync([FromBody] DuplicatingApplicationViewModel model, CancellationToken cancellationToken = default)
        {
            // ASP.NET Core binds cancellationToken to the request-aborted token, so a client
            // disconnect is passed on to the base implementation. The default value only matters
            // when this method is called directly from code.
            return base.DuplicateApplicationAsync(model, cancellationToken);
        }

        /// <summary>
        /// Endpoint for saving of application related data
        /// </summary>
        /// <param name="applicationParameters">Application related imported data</param>
        /// <returns>Operation result</returns>
        [HttpPost("application-data")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> SaveApplicationRelatedData([FromBody] ApplicationRelatedDataViewModel applicationParameters)
        {
            // Reached at POST api/external/v0/admin/application-data. The bound view model is
            // handed over as is, so any checks of its content happen in model validation or in the
            // base method.
            return base.SaveApplicationRelatedData(applicationParameters);
        }

        /// <summary>
        /// Endpoint for saving model relationships
        /// </summary>
        /// <param name="relationships">Relationships</param>
        /// <returns>Operation result</returns>
        [HttpPost("model-relationship")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> SaveModelRelationshipsAsync([FromBody] IList<RelationshipViewModel> relationships)
        {
            // The body must be a JSON array of relationships. An empty array binds to an empty
            // list and is still passed on, so how zero items are handled is decided by the base
            // method.
            return base.SaveModelRelationshipsAsync(relationships);
        }

        /// <summary>
        /// Export server applications with dependencies (data source, folder)
        /// </summary>
        /// <param name="exportModel">Model with targeted to export application GUIDs</param>
        /// <returns>Link to exported application file</returns>
        [HttpPost("applications/special/export")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Export)]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> ExportApplicationsSpecialAsync([FromBody] AdminApplicationExportToServerRequest exportModel)
        {
            // The full path is POST api/external/v0/admin/applications/special/export. Whatever
            // result the base method produces is returned to the caller unchanged.
            return base.ExportApplicationsSpecialAsync(exportModel);
        }

        /// <summary>
        /// Import client applications with dependencies (data source, folder)
        /// </summary>
        /// <param name="importModel">Model with export options and path of application file</param>
        /// <returns>Operation result</returns>
        [HttpPost("applications/special/import")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> ImportApplicationsSpecialAsync([FromBody] ApplicationImportFromServerRequest importModel, CancellationToken cToken = default)
        {
            // As in DuplicateApplicationAsync, cToken is the request-aborted token. Apart from the
            // body, it is the only value that reaches the base import.
            return base.ImportApplicationsSpecialAsync(importModel, cToken);
        }
        #endregion

        #region DashboardItems

        /// <summary>
        /// Create a dashboard item
        /// </summary>
        /// <param name="dashboardItemCreateRequest">Dashboard item payload for create item</param>
        /// <returns>Created item id</returns>
        [HttpPost("create-item-in-dashboard")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public Task<IActionResult> CreateDashboardItemSpecialAsync([FromBody] DashboardItemCreateRequest dashboardItemCreateRequest)
        {
            // The full path is POST api/external/v0/admin/create-item-in-dashboard. The request
            // body goes to the base method unaltered, and the client receives that method's
            // result, not a value built here.
            return base.CreateDashboardItemSpecialAsync(dashboardItemCreateRequest);
        }

        #endregion
    }
}
