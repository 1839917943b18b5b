/*
 * Exposes one autosave resource per dashboard over POST, GET and DELETE, passing the route's
 * dashboardId and the raw JSON body straight to AutoSavedDashboardDataService. Service failures
 * reported as BusinessException become 400 responses carrying the exception message. GET also
 * turns EntityException into 404 and a null result into 204. Other exceptions are not caught here
 * and propagate to the pipeline.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Responses;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Resources;
using ZaldeTec.Services;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;

namespace ZaldeTec.ApiControllers
{
	/// <summary>
	/// All three actions share the path api/v0/dashboard/{dashboardId}/autosave and are told apart
	/// only by HTTP verb.
	/// </summary>
	[Authorize(AuthenticationSchemes="Bearer")]
	[CheckBlockedTokens]
	[Route("api/v0/[action]")]
	[Produces("application/json")]
	[Consumes("application/json")]
	[Tags("Dashboards auto save API")]
	[ApiController]
	public sealed class AutoSavedDashboardDataApiController : ControllerBase
	{
		private readonly AutoSavedDashboardDataService _autoSavedDashboardDataService;

		private readonly IStringLocalizer<AutoSavedDashboardDataApiController> _localizer;

		public AutoSavedDashboardDataApiController(AutoSavedDashboardDataService autoSavedDashboardDataService, IStringLocalizer<AutoSavedDashboardDataApiController> localizer)
		{
			_autoSavedDashboardDataService = autoSavedDashboardDataService;
			_localizer = localizer;
		}

		[HttpPost]
		[ActionName("dashboard/{dashboardId}/autosave")]
		[ProducesResponseType(typeof(SuccessResponse), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<ActionResult<SuccessResponse>> CreateAutoSavedDashboardData([FromRoute] int dashboardId, [FromBody] JsonDocument input)
		{
			try
			{
				// The body is forwarded unvalidated as a JsonDocument. The service decides whether
				// to add or update, and the count it returns is echoed in the success response
				// next to the localized message.
				int recordsCount = await _autoSavedDashboardDataService.AddOrUpdateAsync(dashboardId, input);
				return new SuccessResponse(_localizer["AutoSaveCreated"], recordsCount);
			}
			catch (BusinessException ex)
			{
				return BadRequest(new ErrorResponse(ex.Message));
			}
		}

		[HttpGet]
		[ActionName("dashboard/{dashboardId}/autosave")]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<IActionResult> GetAutoSavedDashboardData([FromRoute] int dashboardId)
		{
			try
			{
				JsonDocument result = await _autoSavedDashboardDataService.GetAsync(dashboardId);
				// A null result means no autosave is stored for the dashboard. This is answered
				// with 204 No Content rather than an error.
				if (result == null)
				{
					return NoContent();
				}
				return Ok(result);
			}
			catch (EntityException ex)
			{
				// EntityException is caught first and mapped to 404. Any other BusinessException
				// falls to the 400 handler below.
				return NotFound(new ErrorResponse(ex.Message));
			}
			catch (BusinessException ex)
			{
				return BadRequest(new ErrorResponse(ex.Message));
			}
		}

		[HttpDelete]
		[ActionName("dashboard/{dashboardId}/autosave")]
		[ProducesResponseType(typeof(SuccessResponse), 200)]
		[ProducesResponseType(typeof(ErrorResponse), 400)]
		[ApiTypeDescription(ApiAccessType.Private)]
		public async Task<ActionResult<SuccessResponse>> DeleteAutoSavedDashboardData([FromRoute] int dashboardId)
		{
			try
			{
				// The count of records the service removed is returned. No separate not-found case
				// is raised at this level.
				int recordsCount = await _autoSavedDashboardDataService.DeleteAsync(dashboardId);
				return new SuccessResponse(_localizer["AutoSaveDeleted"], recordsCount);
			}
			catch (BusinessException ex)
			{
				return BadRequest(new ErrorResponse(ex.Message));
			}
		}
	}
}
