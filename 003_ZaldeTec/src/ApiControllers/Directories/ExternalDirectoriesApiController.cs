/*
 * Exposes the directory operations as an external JSON API for bearer-token callers whose tokens
 * pass CheckBlockedTokens. Each action delegates to the base controller, then converts a
 * recognized success payload into an external response type through a static mapper. Any other
 * result, such as the base 403 and 404 responses, is returned unchanged, so error bodies and
 * status codes come from the base class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Common.External;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Directory.External.GetDirectories;
using ZaldeTec.ViewModels.Directory.External.DeleteDirectory;
using ZaldeTec.ViewModels.Directory.External.GetDirectory;
using ZaldeTec.ViewModels.Directory.External.PutDirectory;

namespace ZaldeTec.ApiControllers.Directories;

/// <summary>
/// The [action] token in the route is replaced by each ActionName. For example, "directory/{id}"
/// yields api/external/v0/directory/{id}, with id bound from the route.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Directories External API")]
[ApiController]
public sealed class ExternalDirectoriesApiController(
	DirectoriesService directoriesService,
	IMapper mapper,
	IStringLocalizer<DirectoriesApiController> localizer,
	IStringLocalizer<SharedResource> localizerShared,
	IAuditService auditService
)
	: DirectoriesApiControllerBase(directoriesService, mapper, localizer, localizerShared, auditService)
{
	[HttpGet]
	[ActionName("directories")]
	[ProducesResponseType(typeof(IEnumerable<ExternalDirectoryListItemResponse>), StatusCodes.Status200OK)]
	[AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public new async Task<IActionResult> GetDirectories()
	{
		var requestResult = await base.GetDirectories(); // from parent

		// Only a Value of type IEnumerable<DirectoryExportViewModel> is converted, item by item,
		// into list-item responses.
		if (requestResult is JsonResult jsonRes && jsonRes.Value is IEnumerable<DirectoryExportViewModel> viewModelDirectories)
			return new JsonResult(
				from directory in viewModelDirectories
				select ExternalDirectoryListItemResponseMapper.ToExternalDirectoryListItemResponse(directory)
			);

		return requestResult;
	}

	[HttpGet]
	[ActionName("directory/{id}")]
	[ProducesResponseType(typeof(ExternalDirectoryResponse), StatusCodes.Status200OK)]
	[AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public new async Task<IActionResult> GetDirectoryData([FromRoute] int id)
	{
		var requestResult = await base.GetDirectoryData(id); // from parent

		// A null StatusCode is accepted because the base success path sets none. Error results
		// carry a ForbiddenResponse Value and fall through to the return below.
		if (requestResult is JsonResult jsonRes && jsonRes.Value is DirectoryExportViewModel directory && jsonRes.StatusCode is null or StatusCodes.Status200OK)
			return new JsonResult(ExternalDirectoryResponseMapper.ToExternalDirectoryResponse(directory));
        
		return requestResult;
	}

	[HttpPut]
	[ActionName("directory/{id}")]
	[ProducesResponseType(typeof(ExternalSuccessWithDataResponse<ExternalDirectoryChangeResponse>), StatusCodes.Status200OK)]
	[AccessesDescription(ResourceType.Directory, AllowOperationType.Update)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<IActionResult> ChangeDirectory([FromBody] ExternalDirectoryChangeRequest directory, [FromRoute] int id)
	{
		var requestResult = await base.ChangeDirectory(ExternalDirectoryChangeRequestMapper.ToDirectoryViewModel(directory), id); // from parent

		// Only SuccessWithDataResponse is reshaped, and the new JsonResult carries no explicit
		// status code. Error responses pass through with their 403 or 404.
		if (requestResult is JsonResult jsonRes && jsonRes.Value is SuccessWithDataResponse<DirectoryExportViewModel> successWithDataResponse)
			return new JsonResult(ExternalDirectoryChangeResponseMapper.ToExternalDirectoryChangeResponse(successWithDataResponse));
			
		return requestResult;
	}

	[HttpDelete]
	[ActionName("directory/{id}")]
	[ProducesResponseType(typeof(ExternalDirectoryDeleteResponse), StatusCodes.Status200OK)]
	[AccessesDescription(ResourceType.Directory, AllowOperationType.Delete)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public new async Task<JsonResult> DeleteDirectory([FromRoute] int id)
	{
		var jsonResult = await base.DeleteDirectory(id); // from parent
		
		// Failures are returned as-is, keeping the body and status code set by the base.
		if (jsonResult.Value is not SuccessResponse successBaseResponse)
			return jsonResult;

		// Copies the base StatusCode, which is 200 on success, onto the converted response.
		return new JsonResult(ExternalDirectoryDeleteResponseMapper.ToExternalDirectoryDeleteResponse(successBaseResponse)) { StatusCode = jsonResult.StatusCode };
	}
}
