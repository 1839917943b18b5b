/*
 * Serves the api/v0 endpoints that create, update, delete, page through and read single shared
 * resources. Create, update, delete and list first ask the admin access service whether the Shared
 * page allows that operation, and they answer 403 with a localized JSON error if it does not.
 * After that check, writes build or load the entity, apply the request through the common mapper,
 * persist it through the shared resources service, and return the mapped entity with a localized
 * success text. Any BusinessException raised inside an action becomes a 400 carrying its message.
 * The single-item read maps the entity and then fills in display names through GetRelatedData.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.SharedResource;
using ZaldeTec.ViewModels.SharedResourses;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// API-Controller for Shared items
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Shared resources API")]
[CheckBlockedTokens]
[ApiController, Route("api/v0/[action]")]
public sealed class SharedResourcesApiController : ControllerBase
{
	private readonly SharedResourcesService _sharedResourcesService;
	/// <summary>
	/// Used only by GetRelatedData, to turn owner ids into user names.
	/// </summary>
	private readonly UsersService _usersService;
	/// <summary>
	/// Queried directly only in GetRelatedData, for application, directory and dashboard names.
	/// </summary>
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IMapper _mapper;
	private readonly IStringLocalizer<SharedResourcesApiController> _localizer;
	/// <summary>
	/// Supplies the AccessDenied text for 403 responses, while _localizer supplies the Created,
	/// Updated, Deleted and NotFound texts.
	/// </summary>
	private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
	private readonly IAdminAccessRelationshipsService _accessService;
	private readonly ICommonMapper _commonMapper;
	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="sharedResourcesService"><see cref="SharedResourcesService"/></param>
	/// <param name="usersService"><see cref="UsersService"/></param>
	/// <param name="db"><see cref="ZaldeTecDatabaseContext"/></param>
	/// <param name="mapper"><see cref="IMapper"/></param>
	/// <param name="localizer"><see cref="IStringLocalizer"/></param>
	/// <param name="sharedLocalizer"><see cref="SharedResource"/></param>
	/// <param name="accessService"><see cref="IAdminAccessRelationshipsService"/></param>
	/// <param name="commonMapper"><see cref="ICommonMapper"/></param>
	public SharedResourcesApiController(
		SharedResourcesService sharedResourcesService,
		UsersService usersService,
		ZaldeTecDatabaseContext db,
		IMapper mapper,
		IStringLocalizer<SharedResourcesApiController> localizer,
		IStringLocalizer<SharedResource> sharedLocalizer,
		IAdminAccessRelationshipsService accessService,
		ICommonMapper commonMapper)
	{
		_sharedResourcesService = sharedResourcesService;
		_usersService = usersService;
		_db = db;
		_mapper = mapper;
		_localizer = localizer;
		_sharedLocalizer = sharedLocalizer;
		_accessService = accessService;
		_commonMapper = commonMapper;
	}

	/// <summary>
	/// Create new Shared
	/// </summary>
	/// <param name="inputData">Shared data</param>
	/// <returns>Result</returns>
	[HttpPost, ActionName("shared")]
	[ProducesResponseType(typeof(ModifySharedResourceResponseViewModel), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<ActionResult<ModifySharedResourceResponseViewModel>> CreateSharedResource(
		[FromBody] ModifySharedResourceRequestViewModel inputData)
	{
		try
		{
			// The permission check comes before any mapping or write, so a denied caller causes no
			// database change.
			var accessMethod = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Create);
			if (!accessMethod)
			{
				// JsonResult sets no status of its own, so the 403 set on Response is what the
				// client receives along with the ErrorResponse body.
				Response.StatusCode = 403;
				return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
			}

			// Builds a new entity from the request instead of loading one, since nothing exists
			// yet to update.
			var entity = await _commonMapper.MapToSharedResourceAsync(inputData);
			await _sharedResourcesService.CreateAsync(entity);
			// Mapped after CreateAsync, so the response shows the entity as it stands once the
			// service has processed it.
			var result = _mapper.Map<ModifySharedResourceResponseViewModel>(entity);
			result.Success = _localizer["Created"];
			return result;
		}
		catch (BusinessException ex)
		{
			return BadRequest(new ErrorResponse(ex.Message));
		}
	}

	/// <summary>
	/// Update new Shared
	/// </summary>
	/// <param name="inputData">Shared data</param>
	/// <param name="id">Id of the Shared</param>
	/// <returns>Result</returns>
	[HttpPut, ActionName("shared/{id}")]
	[ProducesResponseType(typeof(ModifySharedResourceResponseViewModel), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<ActionResult<ModifySharedResourceResponseViewModel>> UpdateSharedResource(
		[FromBody] ModifySharedResourceRequestViewModel inputData, [FromRoute] Guid id)
	{
		try
		{
			var accessMethod = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Update);
			if (!accessMethod)
			{
				Response.StatusCode = 403;
				return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
			}

			// Loading first means an unknown id gets a 404 before any request data is applied.
			var entity = await _sharedResourcesService.GetAsync(id);
			if (entity == null)
			{
				// The NotFound resource string is formatted with the requested id as its argument.
				return NotFound(new ErrorResponse((_localizer["NotFound", id])));
			}

			// Applies the request onto the loaded, tracked entity, and UpdateAsync then persists
			// those changes.
			await _commonMapper.MapAsync(inputData, entity);
			await _sharedResourcesService.UpdateAsync(entity);
			var result = _mapper.Map<ModifySharedResourceResponseViewModel>(entity);
			result.Success = _localizer["Updated"];
			return result;
		}
		catch (BusinessException ex)
		{
			return BadRequest(new ErrorResponse(ex.Message));
		}
	}

	/// <summary>
	/// Delete Shared
	/// </summary>
	/// <param name="id">Id of the Shared</param>
	/// <returns>Result</returns>
	[HttpDelete, ActionName("shared/{id}")]
	[ProducesResponseType(typeof(ModifySharedResourceResponseViewModel), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[CommunityAccess]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<ActionResult<ModifySharedResourceResponseViewModel>> DeleteSharedResource([FromRoute] Guid id)
	{
		try
		{
			var accessMethod = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Delete);
			if (!accessMethod)
			{
				Response.StatusCode = 403;
				return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
			}

			var entity = await _sharedResourcesService.GetAsync(id);
			if (entity == null)
			{
				return NotFound(new ErrorResponse((_localizer["NotFound", id])));
			}

			// The entity object stays in memory after deletion, which lets the next step echo the
			// removed record's data back.
			await _sharedResourcesService.DeleteAsync(entity);

			var result = _mapper.Map<ModifySharedResourceResponseViewModel>(entity);
			result.Success = _localizer["Deleted"];
			return result;
		}
		catch (BusinessException ex)
		{
			return BadRequest(new ErrorResponse(ex.Message));
		}
	}

	/// <summary>
	/// Get Shared resource collection
	/// </summary>
	/// <param name="input">Shared Resource request</param>
	/// <returns>Shared Resource</returns>
	[HttpPost, ActionName("shared/list")]
	[ProducesResponseType(typeof(PagedList<SharedResourceViewModel>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<ActionResult<PagedList<SharedResourceViewModel>>> GetPagedCollection([FromBody] SharedResourcePageRequest input)
	{
		try
		{
			// Listing needs the Read permission on the Shared page, the same gate the write
			// actions use with their own operation types.
			var accessMethod = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Read);
			if (!accessMethod)
			{
				Response.StatusCode = 403;
				return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
			}

			// Filtering and paging come entirely from GetPageAsync, and its result is returned
			// unchanged with 200.
			var result = await _sharedResourcesService.GetPageAsync(input);
			return Ok(result);
		}
		catch (BusinessException ex)
		{
			return BadRequest(new ErrorResponse(ex.Message));
		}
	}

	/// <summary>
	/// Get Shared resource
	/// </summary>
	/// <param name="id">Id of the Shared</param>
	/// <returns>Shared Resource</returns>
	[HttpGet, TicketUser, ActionName("shared/{id}")]
	[ProducesResponseType(typeof(PagedList<SharedResourceViewModel>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[ApiTypeDescription(ApiAccessType.Private)]
	public async Task<ActionResult<SharedResourceViewModel>> Get([FromRoute] Guid id)
	{
		try
		{
			// Unlike the other actions, this one makes no IsMethodAccessible check, so only the
			// attributes on the class and method gate it.
			var entity = await _sharedResourcesService.GetAsync(id);
			if (entity == null)
			{
				return NotFound(new ErrorResponse((_localizer["NotFound", id])));
			}

			// The single view model goes into a one-element list because GetRelatedData works on
			// collections, and FirstOrDefault then returns that element.
			var result = new List<SharedResourceViewModel>
			{
				await _commonMapper.MapToSharedResourceViewModelAsync(entity)
			};

			await GetRelatedData(result);
			return result.FirstOrDefault();
		}
		catch (BusinessException ex)
		{
			return BadRequest(new ErrorResponse(ex.Message));
		}
	}

	#region Private methods

	/// <summary>
	/// Resolves names in batches: one user-name lookup and three database queries cover the whole
	/// collection. Each view model is then matched in memory, so the number of queries does not
	/// grow with the item count.
	/// </summary>
	private async Task GetRelatedData(List<SharedResourceViewModel> collection)
	{
		var usersDictionary = await _usersService.GetUserNamesByIdsDictionary(collection.Select(x => x.OwnerId));
		// Applications are matched on ExternalId, not Id, so a view model's ApplicationId must
		// hold the application's external identifier. Contains over the in-memory ids lets EF Core
		// filter the query by the collection's values.
		var applications = await _db.Applications.Where(x => collection.Select(y => y.ApplicationId).Contains(x.ExternalId))
			.ToListAsync();
		var directories = await _db.Directories
			.Where(x => collection.Select(y => y.DirectoryId).Contains(x.Id))
			.ToListAsync();
		// Only items that have a dashboard contribute ids, which keeps null entries out of the
		// dashboard query.
		var dashboardIds = collection.Where(y => y.DashboardId.HasValue).Select(y => y.DashboardId);
		var dashboards = await _db.Dashboards
			.Where(x => dashboardIds.Contains(x.Id))
			.ToListAsync();
		foreach (var sharedResourceViewModel in collection)
		{
			// A null or empty OwnerId, or an id with no dictionary entry, leaves OwnerName as the
			// mapper set it.
			if (!string.IsNullOrEmpty(sharedResourceViewModel.OwnerId) &&
				usersDictionary.TryGetValue(sharedResourceViewModel.OwnerId, out var username))
			{
				sharedResourceViewModel.OwnerName = username;
			}

			// Unlike OwnerName, the remaining names are always overwritten, so an id with no match
			// sets ApplicationName to null.
			var application = applications.FirstOrDefault(x => x.ExternalId == sharedResourceViewModel.ApplicationId);
			sharedResourceViewModel.ApplicationName = application?.Name;

			var directory = directories.FirstOrDefault(x => x.Id == sharedResourceViewModel.DirectoryId);
			sharedResourceViewModel.DirectoryName = directory?.Name;

			// A view model with no DashboardId matches no dashboard, because comparing against
			// null is false for every row, so DashboardName becomes null.
			var dashboard = dashboards.FirstOrDefault(x => x.Id == sharedResourceViewModel.DashboardId);
			sharedResourceViewModel.DashboardName = dashboard?.Name;
		}
	}
	#endregion
}
