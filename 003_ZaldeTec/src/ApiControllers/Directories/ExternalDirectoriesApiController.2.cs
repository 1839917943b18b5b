/*
 * Exposes directory listing, reading, updating and deleting to bearer-token clients under
 * api/external/v0. Each action passes its arguments unchanged to the matching method of the
 * directories base controller, which holds the service, mapper, localizers and audit service given
 * to the constructor.
 */
namespace ZaldeTec.ApiControllers.Directories;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.UserAuth;
using AutoMapper;

[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Directories External API")]
[ApiController]
public sealed class ExternalDirectoriesApiController : DirectoriesApiControllerBase
{
    public ExternalDirectoriesApiController(DirectoriesService directoriesService, IMapper mapper, IStringLocalizer<DirectoriesApiController> localizer, IStringLocalizer<SharedResource> localizerShared, AuditService auditService)
        : base(directoriesService, mapper, localizer, localizerShared, auditService)
    {
    }

    [HttpGet]
    [ActionName("directories")]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetDirectories()
    {
        // The base qualifier is required because this method has the same name and signature as
        // the base one, so an unqualified call would recurse into itself.
        return base.GetDirectories();
    }

    [HttpGet]
    [ActionName("directory/{id}")]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> GetDirectoryData([FromRoute] int id)
    {
        return base.GetDirectoryData(id);
    }

    [HttpPut]
    [ActionName("directory/{id}")]
    [ProducesResponseType(typeof(Core.Responses.SuccessWithDataResponse<ViewModels.Directory.DirectoryExportViewModel>), 200)]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<IActionResult> ChangeDirectory([FromBody] ViewModels.Directory.DirectoryViewModel directory, [FromRoute] int id)
    {
        return base.ChangeDirectory(directory, id);
    }

    [HttpDelete]
    [ActionName("directory/{id}")]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public Task<JsonResult> DeleteDirectory([FromRoute] int id)
    {
        return base.DeleteDirectory(id);
    }
}
