using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using SortOrder = ZaldeTec.Core.Enums.SortOrder;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.ViewModels.Application.ApplicationExportViewModels;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using System.Threading;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Swagger;
using ZaldeTec.Swagger.Generators;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.ApiControllers.AdminApi.Admin;

/// <summary>
/// Routes join api/v0/admin with each template, for example POST api/v0/admin/create-application.
/// Unlike the dashboard controller, only application/json bodies are accepted, so a multipart form
/// post is turned away with 415 by the Consumes filter.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0/admin")]
[Tags("Admin API")]
[Consumes("application/json")]
[Produces("application/json")]
[ApiController]
public sealed class AdminApiController : AdminApiControllerBase
{
    /// <summary>
    /// The constructor forwards twenty dependencies to the base in a fixed order. A new dependency
    /// must be added here, in the base signature and in this call, keeping positions aligned.
    /// Several localizers are typed by other controllers, so their strings come from those
    /// controllers' resource files. The logger is typed by the base class, so log entries carry
    /// that category name.
    /// </summary>
    public AdminApiController(
        ZaldeTecDatabaseContext db, 
        IStringLocalizer<ApplicationsApiController> localizer,
        IStringLocalizer<DirectoriesApiController> directoriesLocalizer,
        IStringLocalizer<AdminApiController> adminLocalizer,
        IStringLocalizer<ModelsApiController> modelLocalizer,
        IAuditService auditService, 
        IStringLocalizer<SharedResource> localizerShared,
        ApplicationManagerService applicationManagerService,
        UsersService usersService,
        FilesService filesService,
        IAdminAccessRelationshipsService accessService, 
        IActionDescriptorCollectionProvider actionDescriptorCollectionProvider,
        IPersistentDataService persistentDataService,
        ILogStoragesService logStoragesService,
        ILicensesService licensesService,
        IHistoryLogStorageSizesService historyLogStorageSizesService,
        IMapper mapper,
        DashboardService dashboardService,
        ILogger<AdminApiControllerBase> logger,
        ModelRelationshipsAdminServiceProxy modelRelationshipsService) : base(db, localizer, directoriesLocalizer, 
            adminLocalizer, modelLocalizer, auditService, localizerShared, applicationManagerService, 
            usersService, filesService, accessService, actionDescriptorCollectionProvider, persistentDataService, logStoragesService,
            licensesService, historyLogStorageSizesService, mapper, dashboardService, logger, modelRelationshipsService)
    {
    }

    /// <summary>
    /// Create a new app
    /// If no domain and path exist, create www folder by default
    /// If path already exists, adding new app to this path
    /// </summary>
    /// <param name="applicationModel">Model with apps params</param>
    /// <response code="200">Application has been added successfully</response>
    [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("create-application")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    public Task<IActionResult> CreateApplication([FromBody] ApplicationViewModel applicationModel)
    {
        // With ApiController, a body that fails model validation returns 400 before the base
        // method is called.
        return base.CreateApplication(applicationModel);
    }
    
    /// <summary>
    /// Duplicating application
    /// Create folder <appname>_copy or <appname>_copy_N or application title
    /// </summary>
    /// <param name="model">Model with params for duplicating</param>
    /// <param name="cancellationToken"></param>
    /// <response code="200">Application has been duplicated</response>
    /// <response code="403">Access Denied</response>
    /// <response code="404">Application not found</response>
    [AccessesDescription(ResourceType.Application, AllowOperationType.Duplicate)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("duplicate-application")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public Task<IActionResult> DuplicateApplicationAsync([FromBody] DuplicatingApplicationViewModel model, 
        CancellationToken cancellationToken = default)
    {
        // When the action is routed, the framework binds the token to the request's abort signal.
        // The default only matters when the method is called directly.
        return base.DuplicateApplicationAsync(model, cancellationToken);
    }

    /// <summary>
    /// Save application parameters
    /// </summary>
    /// <param name="applicationParameters">Data to save</param>
    /// <response code="200">Application has been saved</response>
    /// <response code="403">Access Denied</response>
    /// <response code="404">Application not found</response>
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("application-data")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public Task<IActionResult> SaveApplicationRelatedData([FromBody] ApplicationRelatedDataViewModel applicationParameters)
    {
        // The body is a single JSON object bound to ApplicationRelatedDataViewModel. Its Swagger
        // access entry is DataSet with Read.
        return base.SaveApplicationRelatedData(applicationParameters);
    }
    
    /// <summary>
    /// Save application relationships
    /// </summary>
    /// <param name="relationships">Application relationships from Visual Studio Code</param>
    /// <response code="200">Saved relationships</response>
    /// <response code="400">Bad request</response>
    /// <response code="403">Access denied</response>
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("model-relationship")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public Task<IActionResult> SaveModelRelationshipsAsync([FromBody] IList<RelationshipViewModel> relationships)
    {
        // This action carries no AccessesDescription, so Swagger lists it without a resource and
        // operation pair. The body is a JSON array, and an empty array binds to an empty list and
        // still reaches the base method.
        return base.SaveModelRelationshipsAsync(relationships);
    }

    /// <summary>
    /// Get pages for admin menu
    /// </summary>
    /// <response code="200">Returns menu</response>
    [HttpGet("pages")]
    [ProducesResponseType(typeof(AdminPages), StatusCodes.Status200OK)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetAdminPages()
    {
        // This action is marked Private and has no Special API group name, unlike most actions in
        // this controller.
        return base.GetAdminPages();
    }

    /// <summary>
    /// Get a list of all special API Methods
    /// </summary>
    /// <response code="200">A list of special API</response>
    /// <response code="403">Access Denied</response>
    [ApiExplorerSettings(GroupName = "Special API")]
    [HttpGet("special-api/list")]
    [ProducesResponseType(typeof(DataBodyResponse<IEnumerable<ApiMethodMetaData>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Public)]
    public Task<IActionResult> GetSpecialApiList()
    {
        // The success body is a DataBodyResponse wrapping a sequence of ApiMethodMetaData.
        return base.GetSpecialApiList();
    }
    
    
    /// <summary>
    /// Export the selected applications to the server
    /// </summary>
    /// <param name="exportModel">Model fo config exporting</param>
    /// <response code="200">Application exporting is started</response>
    /// <response code="403">Access Denied</response>
    /// <response code="404">Application not found</response>
    [AccessesDescription(ResourceType.Application, AllowOperationType.Export)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("applications/special/export")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public Task<IActionResult> ExportApplicationsSpecialAsync([FromBody] AdminApplicationExportToServerRequest exportModel)
    {
        // Export is declared under Application with Export, and it documents 404 for a missing
        // application.
        return base.ExportApplicationsSpecialAsync(exportModel);
    }
    
    /// <summary>
    /// Import the selected applications from the server
    /// </summary>
    /// <param name="importModel">Model fo config importing</param>
    /// <response code="200">Application importing is started</response>
    /// <response code="400">Bad request</response>
    /// <response code="403">Access Denied</response>
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("applications/special/import")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public Task<IActionResult> ImportApplicationsSpecialAsync([FromBody] ApplicationImportFromServerRequest importModel, CancellationToken cToken = default)
    {
        // The token parameter is named cToken, but routing binds it to the request's abort signal
        // the same way. Import documents 400 but not 404, and carries no AccessesDescription.
        return base.ImportApplicationsSpecialAsync(importModel, cToken);
    }
    
    /// <summary>
    /// Check license and send an email if it is expired or overflow
    /// </summary>
    /// <response code="200">SendEmail sent</response>
    /// <response code="403">Access Denied</response>
    [HttpGet("admin-notifications")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> CheckExpirationAndOverflow()
    {
        // This action is reached by a parameterless GET, is marked Private and carries no Special
        // API group name.
        return base.CheckExpirationAndOverflow();
    }
    
    /// <summary>
    /// Create dashboard item in dashboard
    /// Don't create a new dashboard if there is no dashboard with this id
    /// </summary>
    /// <response code="200">Item has been created successfully</response>
    /// <response code="400">Wrong request</response>
    /// <param name="dashboardItemCreateRequest">Required parameters for dashboard item</param>
    /// <returns></returns>
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Update)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [CommunityAccess]
    [HttpPost("create-item-in-dashboard")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public Task<IActionResult> CreateDashboardItemSpecialAsync([FromBody] DashboardItemCreateRequest dashboardItemCreateRequest)
    {
        // This action is declared under Dashboard with Update, not Create, because the item goes
        // into a dashboard that must already exist.
        return base.CreateDashboardItemSpecialAsync(dashboardItemCreateRequest);
    }
}
