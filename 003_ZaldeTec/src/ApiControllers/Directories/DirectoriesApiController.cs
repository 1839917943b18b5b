using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Exceptions;
using ZaldeTec.ViewModels.Directory;
using Microsoft.AspNetCore.Http;
using ZaldeTec.Database;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Middlewares;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.ApiControllers.Directories
{
    /// <summary>
    /// Each ActionName is appended to api/v0/, so a name such as "directory/{id}" works as the
    /// route template. The GET, PUT and DELETE for a single directory share that path and differ
    /// only by HTTP verb.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Directories API")]
    [ApiController]
    public sealed class DirectoriesApiController : DirectoriesApiControllerBase
    {
        /// <summary>
        /// traceEventsLogger defaults to null, so the controller can still be built when no such
        /// logger is registered.
        /// </summary>
        public DirectoriesApiController(DirectoriesService directoriesService,
                                IMapper mapper,
                                IStringLocalizer<DirectoriesApiController> localizer,
                                IStringLocalizer<SharedResource> localizerShared,
                                IAuditService auditService,
                                ITraceEventsLogger<TraceEventsLog> traceEventsLogger = null)
            : base(directoriesService, mapper, localizer, localizerShared, auditService, traceEventsLogger)
        {
        }

        /// <summary>
        /// Get the list of directories
        /// </summary>
        /// <remarks>
        /// 
        ///     GET /api/v0/directories
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>  
        [HttpGet, ActionName("directories")]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]        
        public new Task<IActionResult> GetDirectories()
        {
            // 'new' hides the base method so this public one can carry the routing and access
            // attributes. The work itself stays in the base class.
            return base.GetDirectories();
        }

        /// <summary>
        /// Get the directory’s data
        /// </summary>
        /// <remarks>
        /// 
        ///     GET /api/v0/directory/{id}
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>  
        [HttpGet, ActionName("directory/{id}")]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]        
        public new Task<IActionResult> GetDirectoryData([FromRoute] int id)
        {
            // The id is bound only from the route.
            return base.GetDirectoryData(id);
        }

        /// <summary>
        /// Get a list of directories with a publish rights
        /// </summary>
        /// <remarks>
        /// 
        ///     GET /api/v0/directories-to-publish
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>  
        [HttpGet, ActionName("directories-to-publish")]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Publish)]
        [ApiTypeDescription(ApiAccessType.Private)]        
        public async Task<IActionResult> GetPublishableDirectories()
        {
            // The service gets the caller's ClaimsPrincipal, so the result depends on who calls.
            // Unlike the other actions, this one has no TraceEventsCollecting attribute.
            var result = await DirectoriesService.GetPublishableDirectoriesAsync(User);

            return ResponseHelper.CreateResponse(result);
        }

        /// <summary>
        /// Update directory
        /// </summary>
        /// <remarks>
        /// 
        ///     PUT /api/v0/directory/{id}
        ///     {
        ///         "id": 1,
        ///         "name": "Name",
        ///         "parentId": 1,
        ///         "userGroups": [
        ///             {
        ///                 "userGroupId": 1,
        ///                 "invariant": false,
        ///                 "canRead": true,
        ///                 "canPublish": false,
        ///                 "isDefault": false
        ///             }
        ///         ],
        ///         "localizedName": {
        ///             "de-DE": "string",
        ///             "en-US": "string"
        ///         },
        ///         "mode": "private"
        ///     }
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>  
        [HttpPut, ActionName("directory/{id}")]
        [TraceEventsCollecting]
        [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new Task<IActionResult> ChangeDirectory([FromBody] DirectoryViewModel directory, [FromRoute] int id)
        {
            // The body and the route can both carry an id. Both are passed on unchanged, and this
            // method does not compare them.
            return base.ChangeDirectory(directory, id);
        }

        /// <summary>
        /// Delete the directory
        /// </summary>
        /// <remarks>
        /// 
        ///     DELETE /api/v0/directory/{id}
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>  
        [HttpDelete, ActionName("directory/{id}")]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]   
        [TraceEventsCollecting]
        public new Task<JsonResult> DeleteDirectory([FromRoute] int id)
        {
            // This returns JsonResult rather than IActionResult, to match the signature of the
            // base method it hides.
            return base.DeleteDirectory(id);
        }
    }
}
