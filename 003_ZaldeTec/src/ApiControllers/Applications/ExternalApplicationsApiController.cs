using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.GetApplicationData;
using ZaldeTec.ViewModels.Application.External.GetApplications;
using ZaldeTec.ViewModels.Application.External.GetApplication;
using ZaldeTec.ViewModels.Application.External.DeleteApplication;
using ZaldeTec.ViewModels.Application.External.GetApplicationData;
using ZaldeTec.ViewModels.Application.External.PutApplication;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ApiControllers.Applications;

/// <summary>
/// External API controller for Applications.
/// This controller provides TRUNCATED application data without sensitive information.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0")]
[ApiController]
[Consumes("application/json", "multipart/form-data")]
[Produces("application/json")]
[Tags("Applications External API")]
public sealed class ExternalApplicationsApiController : ApplicationsApiControllerBase
{
	/// <summary>
	/// The base constructor takes these dependencies in a different order than this signature, with
	/// db first and accessCheckerFacade moved later. Keep the positional arguments aligned with the
	/// base parameters when editing either list.
	/// </summary>
	public ExternalApplicationsApiController(ApplicationManagerService applicationManagerService,
											 IMapper mapper,
											 UsersService usersService,

											 IStringLocalizer<ApplicationsApiController> localizer,
											 IStringLocalizer<DirectoriesApiController> directoriesLocalizer,
											 IStringLocalizer<SharedResource> localizerShared,

											 IAccessCheckerFacade accessCheckerFacade,

											 ZaldeTecDatabaseContext db,
											 IAuditService auditService,
											 IApplicationConverter appConverter,
											 ISectionAccessTablesService sectionAccessTablesService,
											 IApplicationDataContainer applicationDataContainer,
											 ITraceEventsLogger<TraceEventsLog> traceEventsLogger) :
		base(db, applicationManagerService, mapper, usersService, 
			 localizer, directoriesLocalizer, localizerShared, 
			 auditService, appConverter, sectionAccessTablesService, 
			 accessCheckerFacade, applicationDataContainer, traceEventsLogger)
	{ }

	/// <summary>
	/// Get all applications in a specific directory.
	/// Returns truncated application data without sensitive information.
	/// </summary>
	/// <param name="directoryId">Directory ID</param>
	/// <param name="searchText">Search text to filter applications</param>
	/// <param name="sortBy">Field to sort by</param>
	/// <param name="sortDirection">Sort direction (Asc or Desc)</param>
	/// <returns>List of applications with truncated data</returns>
	[HttpGet("applications")]
	[ProducesResponseType(typeof(IEnumerable<ExternalApplicationListItemResponse>), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
	public async Task<IActionResult> GetApplicationsInDirectory(int directoryId, string searchText, string sortBy, SortDirection sortDirection)
	{
		// The internal listing applies the directory access checks and the search and sort
		// options; this action only reshapes its successful result.
		var response = await GetApplicationsWithOldIdInDirectoryAsync(directoryId, searchText, sortBy, sortDirection);
		
		// Convert internal response to external response
		if (response is OkObjectResult okResult && okResult.Value is IEnumerable<ApplicationWithModifiersWithOldIdViewModel> applications)
		{
			// Select is lazy, so each item is mapped only when the serializer enumerates the
			// result. A mapping exception therefore surfaces while the response is being written,
			// not inside this method.
			var externalApplications = applications.Select(application => 
				ExternalApplicationListItemResponseMapper.ToExternalApplicationListItemResponse(application));
			
			return Ok(externalApplications);
		}
		
		// Forbidden, not-found and any other non-OK results pass through as the internal action
		// produced them, so their bodies keep the internal error shape.
		return response;
	}

	/// <summary>
	/// Get specific application data.
	/// Returns truncated application data without sensitive information.
	/// </summary>
	/// <param name="id">Application ID</param>
	/// <param name="cToken">Cancellation token</param>
	/// <returns>Application data with truncated information</returns>
	[HttpGet("application/{id:Guid}")]
	[TicketUser]
	[ProducesResponseType(typeof(ExternalApplicationResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
	public async Task<IActionResult> GetApplicationData([FromRoute] Guid id, CancellationToken cToken)
	{
		// The base qualifier is required because this class declares a method with the same
		// signature. Without it, the call would recurse into this action.
		var response = await base.GetApplicationData(id, cToken);
		
		// Convert internal response to external response
		if (response is OkObjectResult okResult && okResult.Value is ApplicationInfoExportViewModel application)
		{
			// The mapper decides which fields of the internal model reach the external client.
			var externalApplication = ExternalApplicationResponseMapper.ToExternalApplicationResponse(application);
			return Ok(externalApplication);
		}
		
		return response;
	}

	/// <summary>
	/// Get application related data.
	/// </summary>
	/// <param name="application_id">Application ID.</param>
	/// <param name="include_fields">Flag that indicates if data of fields should be additionally included.</param>
	/// <returns>Application data with truncated information</returns>
	[HttpGet("applicationdata")]
	[TicketUser]
	[ProducesResponseType(typeof(BadRequestObjectResult), StatusCodes.Status400BadRequest)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
	[ProducesResponseType(typeof(ExternalApplicationRelatedDataResponse), StatusCodes.Status200OK)]
	public async Task<IActionResult> GetApplicationRelatedData(Guid application_id, bool include_fields, CancellationToken cToken = default)
	{
		var response = await GetApplicationRelatedDataAsync(application_id, include_fields, cToken);

		// The internal action returns a JsonResult rather than an OkObjectResult, and a null
		// StatusCode means the default 200. Any other status code or value type falls through and
		// is returned untouched.
		if (response is JsonResult { Value: ApplicationRelatedDataResponse relatedDataResponse, StatusCode: null or StatusCodes.Status200OK })
		{
			// The new JsonResult has no status code set, so it is sent as 200.
			return new JsonResult(ExternalApplicationRelatedDataResponseMapper.ToExternalApplicationRelatedDataResponse(relatedDataResponse));
		}

		return response;
	}

	/// <summary>
	/// Change specific application data.
	/// Accepts truncated application data and returns updated application data.
	/// </summary>
	/// <param name="applicationViewModel">External application change request</param>
	/// <param name="id">Application ID</param>
	/// <returns>Updated application data with truncated information</returns>
	[HttpPut("application/{id:Guid}")]
	[ProducesResponseType(typeof(ExternalSuccessWithDataResponse<ExternalApplicationChangeResponse>), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
	public async Task<IActionResult> ChangeApplication([FromBody] ExternalApplicationChangeRequest applicationViewModel, [FromRoute] Guid id)
	{
		// Use internal API action
		var response = await ChangeApplication(ExternalApplicationChangeRequestMapper.ToApplicationViewModel(applicationViewModel), id);
		
		// Convert internal response to external response
		if (response is OkObjectResult okResult && 
			okResult.Value is SuccessWithDataResponse<ApplicationInfoExportViewModel> successResult)
		{
			// Only a successful update carrying ApplicationInfoExportViewModel data is reduced;
			// any other result reaches the client unchanged below.
			var externalResponse = ExternalApplicationChangeResponseMapper.ToExternalApplicationChangeResponse(successResult);
			return Ok(externalResponse);
		}
		
		return response;
	}

	/// <summary>
	/// Delete specific application.
	/// </summary>
	/// <param name="id">Application ID</param>
	/// <returns>Task</returns>
	[HttpDelete("application/{id:Guid}")]
	[ProducesResponseType(typeof(ExternalApplicationDeleteResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
	public async Task<IActionResult> DeleteApplicationAsync([FromRoute] Guid id)
	{
		// The base qualifier is needed for the same reason, since an unqualified call would
		// re-enter this action.
		var response = await base.DeleteApplicationAsync(id);

		// The conversion applies only when the internal delete returned 200 with a SuccessResponse
		// body.
		if (response is OkObjectResult { Value: SuccessResponse successResponse })
		{
			return Ok(ExternalApplicationDeleteResponseMapper.ToExternalApplicationDeleteResponse(successResponse));
		}

		return response;
	}
}
