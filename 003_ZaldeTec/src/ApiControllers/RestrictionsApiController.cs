/*
 * Serves HTTP endpoints to create, update, delete, list and fetch restriction records that belong
 * to applications. Each write action first loads its target, returning 404 if it is absent, and
 * then asks RestrictionsService whether the caller may act. It then maps the request through the
 * restriction converter, stamps audit fields from the signed-in user, persists through the service
 * and converts the entity back into a response view model. Any BusinessException raised along the
 * way becomes a 400 with its message, while other exceptions propagate. The list endpoint also
 * rewrites dataset and folder filter values into display form before returning.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Restrictions;
using System.Text.Json;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// The controller route joins each action's ActionName, so PUT api/v0/application/restriction/5
    /// reaches UpdateAsync with id 5. Every action needs a Bearer token.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Restrictions API")]
    [ApiController]
    [Route("api/v0/application/[action]")]
    public sealed class RestrictionsApiController : ControllerBase
    {
        private readonly IStringLocalizer<RestrictionsApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        private readonly IMapper _mapper;
        private readonly RestrictionsService _restrictionsService;
        private readonly UsersService _usersService;
        /// <summary>
        /// The database context is read directly only in ReplaceIdsWithValues, to turn dataset
        /// field ids into column aliases.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ILogger<RestrictionsApiController> _logger;

        private readonly IApplicationRepository _appRepo;

        private readonly IRestrictionConverter _restrictionConverter;

        private readonly ISecurityRuleService _securityRuleService;

        /// <summary>
        /// Every dependency arrives through dependency injection and is stored as given, with no
        /// null checks.
        /// </summary>
        public RestrictionsApiController(IStringLocalizer<RestrictionsApiController> localizer,
            IStringLocalizer<SharedResource> sharedLocalizer,
            IMapper mapper,
            RestrictionsService restrictionsService,
            UsersService usersService,
            ZaldeTecDatabaseContext db,
            ILogger<RestrictionsApiController> logger,
            IApplicationRepository appRepo,
            IRestrictionConverter restrictionConverter,
            ISecurityRuleService securityRuleService)
        {
            _localizer = localizer;
            _sharedLocalizer = sharedLocalizer;
            _mapper = mapper;
            _restrictionsService = restrictionsService;
            _usersService = usersService;
            _db = db;
            _logger = logger;
            _appRepo = appRepo;
            _restrictionConverter = restrictionConverter;
            _securityRuleService = securityRuleService;
        }

        # region create

        [HttpPost]
        [CheckBlockedTokens]
        [ActionName("restriction")]
        [ProducesResponseType(typeof(RestrictionResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [CommunityAccess]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<RestrictionResponseViewModel>>
            CreateAsync([FromBody] RestrictionRequestViewModel inputData, CancellationToken cToken)
        {
            try
            {
                // The application is loaded before any permission check, so an unknown
                // ApplicationId yields 404 rather than 403.
                var application = await _appRepo.GetAppOrDefaultAsync(inputData.ApplicationId, cToken);

                if (application is null)
                {
                    return NotFound(new ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"]));
                }

                // Create permission is judged against the parent application because the
                // restriction does not exist yet.
                if (!await _restrictionsService.IsApplicationAccessibleAsync(application.Id, AllowOperationType.Create))
                {
                    // A JsonResult with no status of its own keeps the status set here, so the
                    // client gets 403 with an ErrorResponse body.
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
                }

                var entity = await _restrictionConverter.ConvertToRestrictionAsync(inputData, cToken);

                // The audit fields are set after conversion, so they replace whatever the
                // converter put there. CreatedBy stays null when the identity has no name.
                entity.DateCreated = DateTime.UtcNow;
                entity.CreatedBy = User.Identity?.Name;

                // The entity is stored before the response is built, so the response reflects the
                // entity as it stands after CreateAsync.
                await _restrictionsService.CreateAsync(entity);

                var response = await _restrictionConverter.ConvertToRestrictionResponseViewModelAsync(entity, cToken);

                response.Success = _localizer["Created"];

                return response;
            }
            catch (BusinessException ex)
            {
                // Only BusinessException is turned into 400, and any other exception escapes the
                // action.
                return BadRequest(new ErrorResponse(ex.Message));
            }
        }

        # endregion

        #region update

        [HttpPut]
        [CheckBlockedTokens]
        [ActionName("restriction/{id}")]
        [ProducesResponseType(typeof(RestrictionResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [CommunityAccess]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<RestrictionResponseViewModel>> UpdateAsync(
            [FromBody] RestrictionRequestViewModel inputData, [FromRoute] int id)
        {
            try
            {
                var entity = await _restrictionsService.GetAsync(id);

                if (entity is null)
                {
                    return NotFound(new ErrorResponse(_localizer["NotFound", id]));
                }

                // Access is checked against the stored entity before the input is applied, so the
                // decision rests on the existing record rather than on the incoming ApplicationId.
                if (!await _restrictionsService.IsRestrictionUpdateOrDeleteAccessibleAsync(entity, AllowOperationType.Update))
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
                }

                // ConvertAsync writes the request values onto the loaded entity in place instead
                // of creating a new one.
                await _restrictionConverter.ConvertAsync(inputData, entity);

                // Only the modification fields are stamped, and the original creation fields on
                // the loaded entity are left as they were.
                entity.DateModified = DateTime.UtcNow;
                entity.ModifiedBy = User.Identity?.Name;

                await _restrictionsService.UpdateAsync(entity);

                var response = await _restrictionConverter.ConvertToRestrictionResponseViewModelAsync(entity);

                response.Success = _localizer["Updated"];

                return response;
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message));
            }
        }

        #endregion

        #region delete

        [HttpDelete]
        [CheckBlockedTokens]
        [ActionName("restriction/{id}")]
        [ProducesResponseType(typeof(RestrictionResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [CommunityAccess]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<RestrictionResponseViewModel>> DeleteAsync(
            [FromRoute] int id, CancellationToken cToken = default)
        {
            try
            {
                var entity = await _restrictionsService.GetAsync(id);
                if (entity is null)
                {
                    return NotFound(new ErrorResponse(_localizer["NotFound", id]));
                }

                // Delete permission is checked on the loaded entity, using the same service call
                // that guards updates but with the Delete operation.
                if (!await _restrictionsService.IsRestrictionUpdateOrDeleteAccessibleAsync(entity, AllowOperationType.Delete))
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
                }

                // The entity object stays in memory after deletion, so the response below echoes
                // the record that was removed.
                await _restrictionsService.DeleteAsync(entity);

                var response = await _restrictionConverter.ConvertToRestrictionResponseViewModelAsync(entity, cToken);
                response.Success = _localizer["Deleted"];

                return response;
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message));
            }
        }
        #endregion

        #region get

        [HttpPost]
        [CheckBlockedTokens]
        [ActionName("restriction/list")]
        [ProducesResponseType(typeof(PagedList<RestrictionExtendedResponseViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<PagedList<RestrictionExtendedResponseViewModel>>> GetRestrictionPageAsync(
            [FromBody] RestrictionPageRequest request)
        {
            try
            {
                // GetAllAccessibleAsync supplies the caller's accessible restrictions. They are
                // sorted newest-first by DateCreated before the request's search, ordering and
                // filter are applied, and paging comes last.
                var entityList = await (await _restrictionsService.GetAllAccessibleAsync())
                    .OrderByDescending(x => x.DateCreated)
                    .ApplySearchFilter(request)
                    .ApplyOrdering(request)
                    .ApplyFilter(request)
                    .ToPagedListAsync(request);

                // TotalCount is copied from the paged result, but only the current page's entities
                // are converted into view models.
                var viewModelList = new PagedList<RestrictionExtendedResponseViewModel>
                {
                    TotalCount = entityList.TotalCount,
                    Data = await _restrictionConverter.ConvertToRestrictionExtendedResponseViewModelListAsync(entityList.Data)
                };

                // ReplaceIdsWithValues changes the converted view models in place, so it must run
                // after conversion and before the result is returned.
                await ReplaceIdsWithValues(viewModelList.Data);

                return Ok(viewModelList);
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message));
            }
        }

        [HttpGet]
        [CheckBlockedTokens]
        [ActionName("restriction/{id}")]
        [ProducesResponseType(typeof(RestrictionExtendedResponseViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<ActionResult<RestrictionExtendedResponseViewModel>> GetAsync(
            [FromRoute] int id, CancellationToken cToken = default)
        {
            try
            {
                var entity = await _restrictionsService.GetAsync(id);

                if (entity is null)
                {
                    return NotFound(new ErrorResponse(_localizer["NotFound", id]));
                }

                // Either read access to the application or admin status is enough. A non-admin
                // without read access gets 403, and an admin passes even without it.
                var platformWideAccess = await _restrictionsService.IsApplicationAccessibleAsync(entity.ApplicationId, AllowOperationType.Read);
                if (!platformWideAccess && !_usersService.IsUserAdmin())
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_sharedLocalizer["AccessDenied"]));
                }

                var response = await _restrictionConverter.ConvertToRestrictionExtendedResponseViewModelAsync(entity, cToken);

                return response;
            }
            catch (BusinessException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message));
            }
        }

        /// <summary>
        /// Rewrites the filter values of each restriction in place so clients see readable values
        /// instead of raw ids. Only Dataset and Folder filters are touched, and every other filter
        /// type is returned unchanged.
        /// </summary>
        private async Task ReplaceIdsWithValues(IEnumerable<RestrictionExtendedResponseViewModel> restrictions)
        {
            // A null UserFilter counts as an empty list, so restrictions without user filters are
            // skipped rather than causing an exception.
            var filterList = restrictions.SelectMany(x => x.UserFilter ?? [])
                .Where(x => x.FilterType == FilterType.Dataset || x.FilterType == FilterType.Folder);

            foreach (var userFilter in filterList)
            {
                // Each matching user filter gets its values from the helper, one awaited call per
                // filter in sequence.
                userFilter.Values = await SecurityFilterHelper.GetUpdatedUserFilterValuesAsync(_usersService, userFilter);
            }

            // Omit filters keep their filter data under Properties, so those objects are selected
            // and then modified directly.
            var omitFilterList = restrictions.SelectMany(x => x.OmitFilter ?? [])
                .Where(x => x.Properties.FilterType == FilterType.Dataset || x.Properties.FilterType == FilterType.Folder)
                .Select(x => x.Properties);

            foreach (var filter in omitFilterList)
            {
                // Values holds field ids as strings and is compared with each field's Id turned
                // into a string. For example, Values ["12","40"] loads fields 12 and 40 into a
                // dictionary from id to ColumnAlias. An id that matches no field is dropped from
                // the result, and each filter costs one query.
                var keyValues = await _db.DataSetFields.Where(x => filter.Values.Contains(x.Id.ToString()))
                    .ToDictionaryAsync(x => x.Id, v => v.ColumnAlias);
                // Each pair becomes a JSON string shaped like {"key":12,"value":"alias"}, and the
                // resulting list replaces the original id strings.
                filter.Values = keyValues.Select(x => JsonSerializer.Serialize(new {key = x.Key, value = x.Value})).ToList();
            }
        }

        #endregion
    }
}
