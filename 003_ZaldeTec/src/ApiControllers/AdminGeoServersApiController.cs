/*
 * Serves admin HTTP endpoints that list, read, create, update and delete geo server settings under
 * api/v0/admin/geoservers. Every action first asks the admin access service whether the caller may
 * perform the matching Read, Create, Update or Delete operation on the GeoServers admin page. When
 * the caller may not, the action answers with an access-denied result built by ResponseHelper.
 * Otherwise it calls the geo servers service, and ResponseHelper turns the operation result into
 * the HTTP response: reads map DTOs to view models, and writes attach a localized message.
 * Exceptions become error responses carrying the exception message, except that Create and Update
 * redirect to a token endpoint when a token is missing and a redirect is requested.
 */
using ZaldeTec.Database.Entities.GeoAnalytics;
using AutoMapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Bearer authentication applies to every action here, but the page-level permission is not
/// declared on the class; each action checks it itself, so a new action must repeat that check.
/// </summary>
[UserAuth.CheckBlockedTokens]
[ApiController]
[Authorize(AuthenticationSchemes = "Bearer")]
[Route("api/v0/admin/geoservers")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Admin Geo servers API")]
public sealed class AdminGeoServersApiController : ControllerBase
{
    /// <summary>
    /// Supplies the localized access-denied, unknown-type and Created, Updating and Deleted
    /// messages; the keys are looked up on each use.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IGeoServersService _geoServersService;
    /// <summary>
    /// Decides per call whether the current admin may perform an operation on the GeoServers page.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;
    /// <summary>
    /// Used only by the two Get actions to turn service DTOs into admin view models.
    /// </summary>
    private readonly IMapper _mapper;
    /// <summary>
    /// Only written to when a Create or Update is redirected for a missing token.
    /// </summary>
    private readonly ILogger<AdminGeoServersApiController> _logger;

    public AdminGeoServersApiController(
        IStringLocalizer<SharedResource> localizer,
        IGeoServersService geoServersService,
        IAdminAccessRelationshipsService accessService,
        IMapper mapper,
        ILogger<AdminGeoServersApiController> logger)
    {
        _localizer = localizer;
        _geoServersService = geoServersService;
        _accessService = accessService;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// Get geo server settings
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(List<AdminGeoServerViewModel<IServerSettingViewModel>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        // Each branch below assigns this exactly once, so the method has a single return at its
        // end.
        IActionResult response;

        // Read permission is checked before any service call, so a denied caller triggers no data
        // access.
        if (!await _accessService.IsMethodAccessible(
                                  AdminPageType.GeoServers,
                                  AllowOperationType.Read)
                                .ConfigureAwait(false))
        {
            // Denial is expressed as an AccessDenied operation result with a localized message, so
            // the status code and ErrorResponse body come from ResponseHelper like any other
            // failure.
            response = ResponseHelper.CreateNotSuccessResponse(
                Core.Operations.OperationResult.AccessDenied(
                    new Exception(_localizer["GeoServer.AccessDenied"].ToString())));
        }
        else
        {
            try
            {
                // The service filters the list to entries of type GeoServer.
                Core.Operations.IOperationResult<IEnumerable<IGeoServerDto>> result =
                    await _geoServersService.GetAllAsync(GeoServerType.GeoServer)
                                            .ConfigureAwait(false);

                // The payload is built by a delegate handed to CreateResponse. It runs inside this
                // try, so a mapping exception reaches the catch below if CreateResponse invokes it
                // before returning.
                response = ResponseHelper
                   .CreateResponse(
                        result,
                        () =>
                        {
                            // The concrete setting view model is produced, while the documented
                            // 200 response names IServerSettingViewModel.
                            List<AdminGeoServerViewModel<AdminGeoServerSettingViewModel>> returnValue;

                            if (GeoServerType.GeoServer == GeoServerType.GeoServer)
                            {
                                // AutoMapper maps the whole DTO sequence into a new list of admin
                                // view models in one call.
                                returnValue = _mapper
                                            .Map<List<AdminGeoServerViewModel<AdminGeoServerSettingViewModel>>>(
                                                 result.Result);
                            }
                            else
                            {
                                throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
                            }

                            return returnValue;
                        });
            }
            catch (Exception e)
            {
                // Any exception, mapping failures included, becomes an error response carrying the
                // raw exception message, and nothing is logged.
                response = ResponseHelper.ErrorResponse(e.Message);
            }
        }

        return response;
    }

    /// <summary>
    /// Get geo server settings by Id
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(AdminGeoServerViewModel<IServerSettingViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(
        [FromRoute] int id,
        CancellationToken cancellationToken)
    {
        IActionResult response;

        // Same Read permission as the list action, checked before the lookup by id.
        if (!await _accessService.IsMethodAccessible(
                                     AdminPageType.GeoServers,
                                     AllowOperationType.Read)
                                 .ConfigureAwait(false))
        {
            response = ResponseHelper.CreateNotSuccessResponse(
                Core.Operations.OperationResult.AccessDenied(
                    new Exception(_localizer["GeoServer.AccessDenied"].ToString())));
        }
        else
        {
            try
            {
                // A missing id is reported through the operation result, which CreateResponse
                // turns into the response; the 404 listed above depends on that result.
                Core.Operations.IOperationResult<IGeoServerDto> result =
                    await _geoServersService.GetAsync(id, cancellationToken)
                                            .ConfigureAwait(false);

                response = ResponseHelper
                   .CreateResponse(
                        result,
                        () =>
                        {
                            AdminGeoServerViewModel<AdminGeoServerSettingViewModel> returnValue;

                            // Result.Type is dereferenced inside the delegate, so the type check
                            // only happens when CreateResponse invokes it; an exception there is
                            // still caught below.
                            if (result.Result.Type == GeoServerType.GeoServer)
                            {
                                returnValue = _mapper
                                            .Map<AdminGeoServerViewModel<AdminGeoServerSettingViewModel>>(result.Result);
                            }
                            else
                            {
                                // Example: a DTO whose Type is anything but GeoServer ends here,
                                // and the catch below returns this localized unknown-type message
                                // as an error response.
                                throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
                            }

                            return returnValue;
                        });
            }
            catch (Exception e)
            {
                response = ResponseHelper.ErrorResponse(e.Message);
            }
        }

        return response;
    }

    /// <summary>
    /// Create geo server settings
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(GeoServerRequest input, CancellationToken cancellationToken)
    {
        IActionResult response;

        // Creating needs Create permission, a separate grant from Read.
        if (!await _accessService.IsMethodAccessible(
                                    AdminPageType.GeoServers,
                                    AllowOperationType.Create)
                                 .ConfigureAwait(false))
        {
            response = ResponseHelper.CreateNotSuccessResponse(
                Core.Operations.OperationResult.AccessDenied(
                    new Exception(_localizer["GeoServer.AccessDenied"].ToString())));
        }
        else
        {
            try
            {
                // The service returns the created setting entity, but only the localized Created
                // message goes into the response.
                Core.Operations.IOperationResult<Database.Entities.GeoAnalytics.IGeoServerSetting> result =
                    await _geoServersService.CreateAsync(input, cancellationToken)
                                            .ConfigureAwait(false);

                response = ResponseHelper
                   .CreateResponse(
                        result,
                        _localizer["GeoServer.Created"]);
            }
            catch (TokenMissingException e) when (e.Action == ActionReceiveToken.Redirect)
            {
                // Reached only when TokenMissingException carries Action Redirect; any other
                // TokenMissingException falls through to the general catch.
                _logger.LogTrace("Redirect to get TGS for external service.");
                // RedirectPreserveMethod answers 307, so the client repeats the POST at the
                // token-creation endpoint. callbackLink points back to this route, and the
                // exception's MemoryKey is passed along.
                response = RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/admin/geoservers&memoryKey={e.MemoryKey}");
            }
            catch (Exception e)
            {
                response = ResponseHelper.ErrorResponse(e.Message);
            }
        }

        return response;
    }

    /// <summary>
    /// Update geo server settings
    /// </summary>
    [HttpPut("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update(int id, GeoServerRequest input, CancellationToken cancellationToken)
    {
        IActionResult response;

        // Updating needs Update permission on the GeoServers page.
        if (!await _accessService.IsMethodAccessible(
                                      AdminPageType.GeoServers,
                                      AllowOperationType.Update)
                                 .ConfigureAwait(false))
        {
            response = ResponseHelper.CreateNotSuccessResponse(
                Core.Operations.OperationResult.AccessDenied(
                    new Exception(_localizer["GeoServer.AccessDenied"].ToString())));
        }
        else
        {
            try
            {
                // The id comes from the route and the settings from the body; the service result
                // decides success or not-found.
                Core.Operations.IOperationResult<Database.Entities.GeoAnalytics.IGeoServerSetting> result =
                    await _geoServersService.UpdateAsync(id, input, cancellationToken)
                                            .ConfigureAwait(false);

                response = ResponseHelper
                   .CreateResponse(
                        result,
                        _localizer["GeoServer.Updating"]);
            }
            catch (TokenMissingException e) when (e.Action == ActionReceiveToken.Redirect)
            {
                // Same redirect rule as Create: only a TokenMissingException asking for Redirect
                // takes this path.
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callbackLink includes the id, so the client is pointed back at this PUT
                // route for the same record.
                response = RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/admin/geoservers/{id}&memoryKey={e.MemoryKey}");
            }
            catch (Exception e)
            {
                response = ResponseHelper.ErrorResponse(e.Message);
            }
        }

        return response;
    }

    /// <summary>
    /// Delete geo server settings
    /// </summary>
    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken)
    {
        IActionResult response;

        // Deleting needs Delete permission on the GeoServers page.
        if (!await _accessService.IsMethodAccessible(
                                      AdminPageType.GeoServers,
                                      AllowOperationType.Delete)
                                 .ConfigureAwait(false))
        {
            response = ResponseHelper.CreateNotSuccessResponse(
                Core.Operations.OperationResult.AccessDenied(
                    new Exception(_localizer["GeoServer.AccessDenied"].ToString())));
        }
        else
        {
            try
            {
                // Delete has no token redirect, so every exception, TokenMissingException
                // included, becomes an error response below.
                Core.Operations.IOperationResult<Database.Entities.GeoAnalytics.IGeoServerSetting> result =
                    await _geoServersService.DeleteAsync(id, cancellationToken)
                                            .ConfigureAwait(false);

                // The deleted entity in the result is not returned; the client gets only the
                // localized Deleted message or the failure from the result.
                response = ResponseHelper
                   .CreateResponse(
                        result,
                        _localizer["GeoServer.Deleted"]);
            }
            catch (Exception e)
            {
                response = ResponseHelper.ErrorResponse(e.Message);
            }
        }

        return response;
    }
}
