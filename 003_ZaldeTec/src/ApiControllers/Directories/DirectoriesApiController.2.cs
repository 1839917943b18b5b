/*
 * Exposes version 0 of the private directory API: list directories, read, update or delete one
 * directory by id, and list the directories the caller may publish into. Every action except the
 * publishable listing hides the same-named method of DirectoriesApiControllerBase and forwards to
 * it through base., so status handling, localization, mapping and auditing live there. Without the
 * base. qualifier, each call would resolve to the hiding method itself and recurse. The
 * publishable listing calls the inherited DirectoriesService directly with the current User and
 * wraps the outcome with ResponseHelper.CreateResponse.
 */
using AutoMapper;
using ZaldeTec.Services;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Models.Enums;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Operations;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.ApiControllers.Directories
{
    /// <summary>
    /// The [action] token is replaced by each action's ActionName, so "directory/{id}" yields
    /// api/v0/directory/{id} and supplies the {id} route value that the FromRoute parameters bind.
    /// The GET, PUT and DELETE actions share that path and differ only by HTTP verb. Bearer
    /// authentication and the CheckBlockedTokens filter apply to every action declared here.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ApiController]
    [Tags("Directories API")]
    public sealed class DirectoriesApiController : DirectoriesApiControllerBase
    {
        /// <summary>
        /// Passes its five dependencies to the base constructor unchanged; the controller keeps no
        /// state of its own.
        /// </summary>
        public DirectoriesApiController(DirectoriesService directoriesService, IMapper mapper,
            IStringLocalizer<DirectoriesApiController> localizer, IStringLocalizer<SharedResource> localizerShared, AuditService auditService)
            : base(directoriesService, mapper, localizer, localizerShared, auditService)
        {
        }
        
        /// <summary>
        /// API метод для получения каталогов
        /// </summary>
        [HttpGet]
        [ActionName("directories")]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetDirectories()
            => base.GetDirectories();
        
        /// <summary>
        /// API метод для получения информации для каталога указанного каталога
        /// </summary>
        [HttpGet]
        [ActionName("directory/{id}")]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetDirectoryData([FromRoute] int id)
            => base.GetDirectoryData(id);
        
        /// <summary>
        /// API метод для получения каталогов, в которые у выполнившего запрос есть право публикации визуализаций
        /// </summary>
        [HttpGet]
        [ActionName("directories-to-publish")]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Publish)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetPublishableDirectories()
            => ResponseHelper.CreateResponse(await DirectoriesService.GetPublishableDirectoriesAsync(User));

        /// <summary>
        /// API метод для изменения каталога
        /// </summary>
        [HttpPut]
        [ActionName("directory/{id}")]
        [ProducesResponseType(typeof(SuccessWithDataResponse<DirectoryExportViewModel>), StatusCodes.Status200OK)]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> ChangeDirectory([FromBody] DirectoryViewModel directory, [FromRoute] int id)
            => base.ChangeDirectory(directory, id);

        /// <summary>
        /// API метод для удаления каталога
        /// </summary>
        [HttpDelete]
        [ActionName("directory/{id}")]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<JsonResult> DeleteDirectory([FromRoute] int id)
            => base.DeleteDirectory(id);
    }
}
