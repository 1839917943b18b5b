/*
 * Serves JSON endpoints under api/v0 that read resource types, resource attributes, attribute
 * options and resource modifiers, and every caller must present a Bearer token. Each action first
 * asks the access service whether the caller may read the relevant admin page, or asks generically
 * when no page is given. If access is refused, it returns 403 with the localized AccessDenied
 * text. Otherwise it calls the resource service and maps the returned operation status to an HTTP
 * result. The controller keeps no state of its own beyond its injected services.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Resources;
using static ZaldeTec.Services.ResourceService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers
{
    [ApiController]
    [Route("api/v0")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [CheckBlockedTokens]
    [Tags("Resources API")]
    public sealed class ResourcesApiController : ControllerBase
    {
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IResourceService _resourceService;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly ILogger<ResourcesApiController> _logger;

        public ResourcesApiController(IStringLocalizer<SharedResource> localizerShared,
            IResourceService resourceService,
            IAdminAccessRelationshipsService accessService,
            ILogger<ResourcesApiController> logger)
        {
            _localizerShared = localizerShared;
            _resourceService = resourceService;
            _accessService = accessService;
            _logger = logger;
        }

        /// <summary>
        /// Wraps a message in an ErrorResponse body with the given HTTP status; only
        /// GetModifiersForResources uses it.
        /// </summary>
        private JsonResult ErrorResponse(string message, int status)
            => new(new ErrorResponse(message)) { StatusCode = status };

        private JsonResult SuccessResponse(string message, int id)
            => new(new SuccessResponse(message, id)) { StatusCode = 200 };

        [HttpGet("resources/types")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<ActionResult> GetTypes()
        {
            // The whole list goes to one access check, so whether access needs one page or both is
            // decided inside the access service.
            var methodType = new List<AdminPageType>()
            {
                  AdminPageType.ResourceAttribute, AdminPageType.ResourceAttributeModifiers
            };

            if (!(await _accessService.IsMethodAccessible(methodType, AllowOperationType.Read)))
            {
                // The JsonResult below has no StatusCode of its own, so ASP.NET Core leaves this
                // 403 on the response instead of overwriting it.
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
            }

            // Lists every declared ResourceType value with its "G" formatted name, so a value
            // named Foo has Description "Foo"; the query is lazy and is enumerated only when Ok
            // serializes it.
            var types = ((ResourceType[])Enum.GetValues(typeof(ResourceType)))
                .Select(s => new
                {
                    Type = s,
                    Description = s.ToString("G"),
                });

            return Ok(types);
        }

        [HttpGet("resources/applications-attributes")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        public async Task<IActionResult> GetApplicationsAttributesAsync(CancellationToken cToken = default)
        {
            // Access here is checked against the AvailableModuleLinks page, not the resource
            // attribute pages used by the other actions.
            if (!(await _accessService
                .IsMethodAccessible(AdminPageType.AvailableModuleLinks, AllowOperationType.Read)))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], 403);
            }

            var operationResult = await _resourceService.GetApplicationsAttributesAsync(cToken);

            // Any status other than Success becomes a 500 with a generic localized message, and
            // the service's exception detail is not passed to the client.
            if (operationResult.Status != Core.Operations.StatusOperation.Success)
            {
                return ResponseHelper
                    .ErrorResponse(_localizerShared["UnexpectedExceptionHasOccurred"], 500);
            }

            return Ok(operationResult.Result);
        }

        /// <summary>
        /// Получение атрибутов по указанному типу
        /// </summary>
        [HttpGet("resources/attributes")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> GetAttributesByType(string type)
        {
            // This overload takes no page type, so which permission is checked comes from the
            // access service alone.
            if (!(await _accessService.IsMethodAccessible(AllowOperationType.Read)))
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
            }

            // The call is synchronous; any status other than Success, an exception included, falls
            // through to a 204 with no body.
            var operationResult = _resourceService.GetResourcesAttributes(type);

            if (operationResult.Status == Core.Operations.StatusOperation.Success)
            {
                return new JsonResult(operationResult.Result);
            }

            return NoContent();
        }

        [HttpPost("resources/options")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<ActionResult> Options(Option option)
        {
            if (!(await _accessService.IsMethodAccessible(AllowOperationType.Read)))
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
            }

            var operationResult = await _resourceService.GetResourceAttributesAsync(option);

            // Only the Exception status surfaces its message, as a 400; every other non-success
            // status becomes an empty 204.
            switch (operationResult.Status)
            {
                case Core.Operations.StatusOperation.Success:
                    return new JsonResult(operationResult.Result);
                case Core.Operations.StatusOperation.Exception:
                    return BadRequest(new ErrorResponse(operationResult.Exception.Message));
                default:
                    return NoContent();
            }
        }

        [HttpGet("modifiers")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> GetModifiersForResources(int? resourceType = null)
        {
            // Read access to the modifiers page is enough; the attribute page is queried only when
            // that first check fails.
            var resourceModifiersAccess = await _accessService.IsMethodAccessible(AdminPageType.ResourceAttributeModifiers, AllowOperationType.Read);

            if (!resourceModifiersAccess)
            {
                resourceModifiersAccess = await _accessService.IsMethodAccessible(AdminPageType.ResourceAttribute, AllowOperationType.Read);
            }

            if (resourceModifiersAccess)
            {
                // A null resourceType is passed to the service unchanged, and how null is treated
                // is decided there.
                var operationResult = _resourceService.GetModifiersForResources(resourceType);

                switch (operationResult.Status)
                {
                    case Core.Operations.StatusOperation.Success:
                        // Each key/value pair of the result becomes one ModifiersViewModel, with
                        // the key as the resource type and the value as the modifiers string.
                        return new JsonResult(operationResult.Result.Select(item => new ModifiersViewModel() { ResourseType = item.Key, ModifiersString = item.Value }).ToList()) { StatusCode = 200 };

                    case Core.Operations.StatusOperation.AccessDenied:
                        // Exception may be null for this status, in which case the error body
                        // carries a null message.
                        return ErrorResponse(operationResult.Exception?.Message, 403);

                    default:
                        return ErrorResponse(operationResult.Exception?.Message, 400);
                }
            }

            // Reached only when both page checks above have refused read access.
            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
        }
    }
}
