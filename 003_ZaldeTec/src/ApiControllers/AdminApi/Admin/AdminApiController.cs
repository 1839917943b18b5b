using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Middlewares;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Swagger;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.ApiControllers.AdminApi.Admin;

/// <summary>
/// Thin routing layer over AdminApiControllerBase. Every action forwards to the base, so routes,
/// Swagger grouping, response types and access descriptions live only in the attributes here. All
/// routes sit under api/v0/admin, need a Bearer token and pass CheckBlockedTokens. The constructor
/// hands each dependency to the base in the base's parameter order. traceEventsLogger is optional
/// and is passed on as null when not supplied.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0/admin")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Admin API")]
[ApiController]
public sealed class AdminApiController(
        ZaldeTecDatabaseContext                    db,
        IStringLocalizer<ApplicationsApiController>         localizer,
        IStringLocalizer<DirectoriesApiController>  directoriesLocalizer,
        IStringLocalizer<AdminApiController>                adminLocalizer,
        IStringLocalizer<ModelsApiController>               modelLocalizer,
        IAuditService                           auditService,
        IStringLocalizer<SharedResource>        localizerShared,
        ApplicationManagerService               applicationManagerService,
        UsersService                            usersService,
        FilesService                            filesService,
        IAdminAccessRelationshipsService        accessService,
        IActionDescriptorCollectionProvider     actionDescriptorCollectionProvider,
        IPersistentDataService                  persistentDataService,
        ILogStoragesService                     logStoragesService, 
        ILicensesService                        licensesService,
        IHistoryLogStorageSizesService          historyLogStorageSizesService,
        IMapper                                 mapper,
        DashboardService                        dashboardService,
        IDataSetsService                        dataSetsService,
        ILogger<AdminApiControllerBase>         logger,
        ModelRelationshipsAdminServiceProxy     modelRelationshipsService,
        IAccessAuditor                          accessAuditor,
        ITraceEventsLogger<TraceEventsLog>?     traceEventsLogger = null) : AdminApiControllerBase(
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

    /// <summary>
    /// Special Api, Client just have to call commit
    /// </summary>
    /// <param name="applicationModel"></param>
    /// <returns></returns>
    [CommunityAccess]
    [HttpPost("create-application")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
    [ApiSupportedUntil("1.34")]
    [ApiTypeDescription(ApiAccessType.Public)]
    public Task<IActionResult> CreateApplication([FromBody] AdminCreateApplicationViewModel applicationModel)
    {
        // The explicit base prefix is required because this method has the same name and
        // parameters as the base method. Without it, the call binds to this method and recurses
        // until the stack overflows. The same holds for every forwarding call below except the
        // last.
        return base.CreateApplication(applicationModel);
    }


    /// <summary>
    /// Special Api, Client does not have to call commit, becaues all data in this Api are commited eautomaticly
    /// Duplicate Application with all included files
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [CommunityAccess]
    [HttpPost("duplicate-application")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Duplicate)]
    [ApiSupportedUntil("1.34")]
    [ApiTypeDescription(ApiAccessType.Public)]
    public Task<IActionResult> DuplicateApplicationAsync([FromBody] DuplicatingApplicationViewModel model, CancellationToken cancellationToken = default)
    {
        // ASP.NET Core binds the CancellationToken to the request's abort signal, so a client
        // disconnect reaches the copy of the application and its files.
        return base.DuplicateApplicationAsync(model, cancellationToken);
    }

    /// <summary>
    /// Special Api, Client does not have to call commit, becaues all data in this Api are commited eautomaticly
    /// Saving default notifications, settings and external parameters of application
    /// </summary>
    /// <param name="applicationParameters"> Data About application To Save </param>
    /// <returns></returns>
    [CommunityAccess]
    [HttpPost("application-data")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiSupportedUntil("1.34")]
    [ApiTypeDescription(ApiAccessType.Public)]
    public Task<IActionResult> SaveApplicationRelatedData([FromBody] ApplicationRelatedDataViewModel applicationParameters)
    {
        // The body is passed on unchanged. Any validation of the notifications, settings and
        // external parameters happens in the base.
        return base.SaveApplicationRelatedData(applicationParameters);
    }

    /// <summary>
    /// Special Api, Client does not have to call commit, becaues all data in this Api are commited eautomaticly
    /// Sets relationships model with directory
    /// </summary>
    /// <param name="relationships"> Information About model </param>
    /// <returns></returns>
    [CommunityAccess]
    [HttpPost("model-relationship")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [ApiSupportedUntil("1.34")]
    public Task<IActionResult> SaveModelRelationshipsAsync([FromBody] IList<RelationshipViewModel> relationships)
    {
        // The relationship list is forwarded as one batch. This action declares no
        // AccessesDescription, unlike the other Special API actions.
        return base.SaveModelRelationshipsAsync(relationships);
    }

    /// <summary>
    /// Returns the list of Admin pages with accesses
    /// </summary>
    /// <returns></returns>
    [HttpGet("pages")]
    [ProducesResponseType(typeof(AdminPages), 200)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetAdminPages()
    {
        // Private endpoint with no CommunityAccess and no Swagger group. It is listed only under
        // the default group.
        return base.GetAdminPages();
    }

    /// <summary>
    /// Special Api, Returns the list of All Api Methods
    /// </summary>
    /// <returns></returns>
    [HttpGet("special-api/list")]
    [ProducesResponseType(typeof(DataBodyResponse<IEnumerable<ApiMethodMetaData>>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    public Task<IActionResult> GetSpecialApiList()
    {
        // Public, but declares no AccessesDescription. The 403 response is the only access outcome
        // it documents.
        return base.GetSpecialApiList();
    }

    /// <summary>
    /// Special Api, Client does not have to call commit, becaues all data in this Api are commited eautomaticly
    /// </summary>
    /// <param name="exportModel"></param>
    /// <returns></returns>
    [CommunityAccess]
    [HttpPost("applications/special/export")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Export)]
    [ApiSupportedUntil("1.34")]
    [ApiTypeDescription(ApiAccessType.Public)]
    public Task<IActionResult> ExportApplicationsSpecialAsync([FromBody] AdminApplicationExportToServerRequest exportModel)
    {
        // The body is forwarded as is. The route shares the applications/special prefix with the
        // import action below.
        return base.ExportApplicationsSpecialAsync(exportModel);
    }

    /// <summary>
    /// Special Api, Client does not have to call commit, becaues all data in this Api are commited eautomaticly
    /// Imports Single Or Bunch Of Applications, Files And Folders. Also contains its Meta Data Which Must Be Created When Application Imports. At This Time ApplicationMetaData Are The Role Actions, Notifications And External Parameters.
    /// </summary>
    /// <param name="importModel"></param>
    /// <param name="cToken">Cancellation Token</param>
    /// <returns></returns>
    [CommunityAccess]
    [HttpPost("applications/special/import")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [ApiSupportedUntil("1.34")]
    public Task<IActionResult> ImportApplicationsSpecialAsync([FromBody] ApplicationImportFromServerRequest importModel, CancellationToken cToken = default)
    {
        // Declares 400 in addition to 403, so malformed import payloads are rejected by the base.
        // The token is bound to request abort, so a long import stops when the client disconnects.
        return base.ImportApplicationsSpecialAsync(importModel, cToken);
    }

    /// <summary>
    /// Special Api, returns Notifications about Admin
    /// Returns Notifications About License And Quota States
    /// </summary>
    /// <returns></returns>
    [HttpGet("admin-notifications")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [TraceEventsCollecting]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> CheckExpirationAndOverflow()
    {
        // TraceEventsCollecting marks this action for trace collection. The trace logger handed to
        // the base may be null.
        return base.CheckExpirationAndOverflow();
    }


    // Special API endpoint that adds an item to an existing dashboard. It requires Edit rights on
    // the Dashboard resource and declares 400 for an invalid request.
    [CommunityAccess]
    [HttpPost("create-item-in-dashboard")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Public)]
    [ApiSupportedUntil("1.34")]
    public Task<IActionResult> CreateDashboardItemSpecialAsync([FromBody] DashboardItemCreateRequest dashboardItemCreateRequest)
    {
        // Forwarded without a cancellation token, so the item creation runs to completion even if
        // the client disconnects.
        return base.CreateDashboardItemSpecialAsync(dashboardItemCreateRequest);
    }

    /// <summary>
    /// Выдаёт список правил для определённого ресурса
    /// </summary>
    /// <param name="resourceType"></param>
    /// <param name="resourceId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    [ProducesResponseType(typeof(IEnumerable<ZaldeTec.DTOs.RulesDTOs.RuleAssociatedShortDto>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [HttpGet("rules/associated/{resourceType}/{resourceId}")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetAssociatedRulesForResource([FromRoute] string resourceType, [FromRoute] string resourceId, CancellationToken cToken = default)
    {
        // Calls a differently named inherited method, so no base prefix is needed here.
        // resourceType and resourceId arrive as raw route strings. Parsing them and checking that
        // the resource exists is left to the callee, which matches the declared 400 and 404
        // responses.
        return GetAssociatedRulesForResourceAsync(resourceType, resourceId, cToken);
    }
}
