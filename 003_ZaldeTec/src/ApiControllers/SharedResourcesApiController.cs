/*
 * Exposes bearer-protected endpoints under api/v0 to create, update, delete, list and fetch shared
 * resources. The create, update, delete and list actions first ask the admin access service
 * whether the Shared page allows that operation, and answer 403 with a localized AccessDenied
 * message if it does not. The single-item Get has no such check and carries the TicketUser
 * attribute instead. Request and response models pass through the common converter and AutoMapper,
 * and storage goes through SharedResourcesService. Update and delete drop cached user info tied to
 * the resource's ticket, and every action turns a BusinessException into a 400 carrying its
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services;
using AutoMapper;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.SharedResource;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// API для работы с общими ресурсами.
    /// </summary>
    [ApiController]
    [Route("api/v0/[action]")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Tags("Shared resources API")]
    [UserAuth.CheckBlockedTokens]
    public sealed class SharedResourcesApiController : ControllerBase
    {
        private readonly SharedResourcesService _sharedResourcesService;
        private readonly UsersService _usersService;
        /// <summary>
        /// Read only by GetRelatedData, which queries applications, directories and dashboards
        /// directly to resolve display names.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer<SharedResourcesApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly ICommonConverter _commonConverter;
        /// <summary>
        /// Used after an update or delete to invalidate cached user info tied to the resource's
        /// ticket.
        /// </summary>
        private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;

        /// <summary>
        /// Stores each injected dependency as given, with no null checks, so a null argument only
        /// shows up when its field is first used.
        /// </summary>
        public SharedResourcesApiController(
            SharedResourcesService sharedResourcesService,
            UsersService usersService,
            ZaldeTecDatabaseContext db,
            IMapper mapper,
            IStringLocalizer<SharedResourcesApiController> localizer,
            IStringLocalizer<SharedResource> sharedLocalizer,
            IAdminAccessRelationshipsService accessService,
            ICommonConverter commonConverter,
            ICachedCurrentScopeUserInfo currentScopeUserInfo)
        {
            _sharedResourcesService = sharedResourcesService;
            _usersService = usersService;
            _db = db;
            _mapper = mapper;
            _localizer = localizer;
            _sharedLocalizer = sharedLocalizer;
            _accessService = accessService;
            _commonConverter = commonConverter;
            _currentScopeUserInfo = currentScopeUserInfo;
        }

        /// <summary>
        /// Создание ресурса
        /// </summary>
        /// <returns>Созданный ресурс</returns>
        [HttpPost]
        [ActionName("shared")]
        [ProducesResponseType(typeof(ModifySharedResourceResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [UserAuth.CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<ModifySharedResourceResponseViewModel>> CreateSharedResource(
            [FromBody] ModifySharedResourceRequestViewModel inputData)
        {
            // Only BusinessException is caught, so any other exception leaves the action and is
            // handled further up the pipeline.
            try
            {
                // Проверяем доступ
                var hasAccess = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Create);
                if (!hasAccess)
                {
                    // JsonResult is created without its own status code, so the 403 set here on
                    // the response stays in effect.
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"], null));
                }

                // The converter builds a new entity from the request. Mapping happens only after
                // CreateAsync, so the response reflects the entity as the service left it after
                // saving.
                var entity = await _commonConverter.ConvertToSharedResourceAsync(inputData);
                await _sharedResourcesService.CreateAsync(entity);

                var result = _mapper.Map<ModifySharedResourceResponseViewModel>(entity);
                // Replaces whatever Success value the mapping produced with the localized
                // "Created" text.
                result.Success = _localizer["Created"];
                return result;
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message, null));
            }
        }

        /// <summary>
        /// Редактирование ресурса
        /// </summary>
        /// <param name="id">Идентификатор ресурса</param>
        /// <param name="inputData">Данные для изменения ресурса</param>
        /// <returns>Отредактированный ресурс</returns>
        [HttpPut]
        [ActionName("shared/{id}")]
        [ProducesResponseType(typeof(ModifySharedResourceResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [UserAuth.CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<ModifySharedResourceResponseViewModel>> UpdateSharedResourceAsync(
            [FromBody] ModifySharedResourceRequestViewModel inputData, [FromRoute] Guid id)
        {
            try
            {
                // Проверяем доступ
                var hasAccess = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Update);
                if (!hasAccess)
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"], null));
                }

                // The existing entity is loaded first so that the converter below changes it in
                // place instead of building a new one.
                var entity = await _sharedResourcesService.GetAsync(id);

                if (entity == null)
                {
                    // The id is passed as a format argument to the localized NotFound message.
                    return NotFound(new ErrorResponse(_localizer["NotFound", id], null));
                }

                // Applies the request values onto the loaded entity, which is then saved as a
                // whole by UpdateAsync.
                await _commonConverter.ConvertAsync(inputData, entity);
                await _sharedResourcesService.UpdateAsync(entity);

                // Инвалидируем кэш токена, если есть связанный токен
                if (entity.Ticket != null)
                {
                    // Runs only after the save, so a later rebuild of the cached info sees the
                    // updated resource. A resource without a ticket skips this step.
                    await _currentScopeUserInfo.InvalidateUserInfoByTicketAsync(entity.Ticket);
                }

                var result = _mapper.Map<ModifySharedResourceResponseViewModel>(entity);
                result.Success = _localizer["Updated"];
                return result;
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message, null));
            }
        }

        /// <summary>
        /// Удаление ресурса
        /// </summary>
        /// <param name="id">Идентификатор ресурса</param>
        /// <returns>Удаленный ресурс</returns>
        [HttpDelete]
        [ActionName("shared/{id}")]
        [ProducesResponseType(typeof(ModifySharedResourceResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [UserAuth.CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<ModifySharedResourceResponseViewModel>> DeleteSharedResourceAsync([FromRoute] Guid id)
        {
            try
            {
                // Проверяем доступ
                var hasAccess = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Delete);
                if (!hasAccess)
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"], null));
                }

                // Deletion is looked up by id first, so an unknown id produces a 404 instead of
                // reaching DeleteAsync.
                var entity = await _sharedResourcesService.GetAsync(id);

                if (entity == null)
                {
                    return NotFound(new ErrorResponse(_localizer["NotFound", id], null));
                }

                // The entity object is still in memory after deletion, so the ticket check and the
                // mapping below use its last values.
                await _sharedResourcesService.DeleteAsync(entity);

                // Инвалидируем кэш токена, если есть связанный токен
                if (entity.Ticket != null)
                {
                    // The cache entry for the ticket is dropped so cached user info no longer
                    // includes the removed resource.
                    await _currentScopeUserInfo.InvalidateUserInfoByTicketAsync(entity.Ticket);
                }

                // The response echoes the deleted resource's data along with the localized
                // "Deleted" text.
                var result = _mapper.Map<ModifySharedResourceResponseViewModel>(entity);
                result.Success = _localizer["Deleted"];
                return result;
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message, null));
            }
        }

        /// <summary>
        /// Получение отфильтрованной коллекции ресурсов.
        /// </summary>
        /// <returns>Отфильтрованная коллекция ресурсов</returns>
        [HttpPost]
        [ActionName("shared/list")]
        [ProducesResponseType(typeof(PagedList<SharedResourceViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<PagedList<SharedResourceViewModel>>> GetPagedCollection([FromBody] SharedResourcePageRequest input)
        {
            try
            {
                // Проверяем доступ
                var hasAccess = await _accessService.IsMethodAccessible(AdminPageType.Shared, AllowOperationType.Read);
                if (!hasAccess)
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"], null));
                }

                // Filtering and paging are left to the service, and its page is returned unchanged
                // with a 200 status. GetRelatedData is not applied to this list.
                var result = await _sharedResourcesService.GetPageAsync(input);

                return Ok(result);
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message, null));
            }
        }

        /// <summary>
        /// Получение ресурса.
        /// </summary>
        /// <param name="id">Идентификатор ресурса</param>
        /// <returns>Ресурс</returns>
        [HttpGet]
        [ActionName("shared/{id}")]
        [UserAuth.TicketUser]
        [ProducesResponseType(typeof(PagedList<SharedResourceViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<SharedResourceViewModel>> Get([FromRoute] Guid id)
        {
            // No IsMethodAccessible call is made here. Access for this action rests on the
            // TicketUser and class-level attributes.
            try
            {
                var entity = await _sharedResourcesService.GetAsync(id);

                if (entity == null)
                {
                    return NotFound(new ErrorResponse(_localizer["NotFound", id], null));
                }

                // The single view model is wrapped in a list so that GetRelatedData, which works
                // on collections, can fill in its display names.
                var collection = new List<SharedResourceViewModel>()
                {
                    await _commonConverter.ConvertToSharedResourceViewModelAsync(entity)
                };

                await GetRelatedData(collection);

                // The list holds exactly one item, so this returns the enriched view model built
                // above.
                return collection.FirstOrDefault();
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message, null));
            }
        }

        /// <summary>
        /// Fills OwnerName, ApplicationName, DirectoryName and DashboardName on each item in place.
        /// It makes one call to the users service and one database query each for applications,
        /// directories and dashboards, then matches the results in memory, so the number of queries
        /// stays fixed however many items are passed.
        /// </summary>
        private async Task GetRelatedData(List<SharedResourceViewModel> collection)
        {
            // OwnerId values are passed as they are, including empty ones. The loop below filters
            // empty ones out before calling TryGetValue, which avoids a dictionary lookup with a
            // null key.
            var usersDictionary = await _usersService.GetUserNamesByIdsDictionary(collection.Select(x => x.OwnerId));

            // Applications are matched on ExternalId rather than Id, so a view model's
            // ApplicationId holds the external identifier.
            var applications = await _db.Applications
                .Where(x => collection.Select(y => y.ApplicationId).Contains(x.ExternalId))
                .ToListAsync();

            var directories = await _db.Directories
                .Where(x => collection.Select(y => y.DirectoryId).Contains(x.Id))
                .ToListAsync();

            // Dashboard ids without a value are left out of the query filter. The sequence is not
            // materialized here and is evaluated when the dashboards query runs.
            var dashboardIds = collection
                .Where(y => y.DashboardId.HasValue)
                .Select(y => y.DashboardId);

            var dashboards = await _db.Dashboards
                .Where(x => dashboardIds.Contains(x.Id))
                .ToListAsync();

            foreach (var item in collection)
            {
                // An owner missing from the dictionary leaves OwnerName at whatever value the
                // converter set.
                if (!string.IsNullOrEmpty(item.OwnerId) && usersDictionary.TryGetValue(item.OwnerId, out var name))
                {
                    item.OwnerName = name;
                }

                // When no matching row is found, FirstOrDefault yields null and the ?. operator
                // turns the name into null instead of throwing. Each lookup scans its whole list
                // once per item.
                item.ApplicationName = applications.FirstOrDefault(x => x.ExternalId == item.ApplicationId)?.Name;
                item.DirectoryName = directories.FirstOrDefault(x => x.Id == item.DirectoryId)?.Name;
                // DashboardId is nullable, and a null id never equals a row's Id, so items without
                // a dashboard get a null DashboardName.
                item.DashboardName = dashboards.FirstOrDefault(x => x.Id == item.DashboardId)?.Name;
            }
        }
    }
}
