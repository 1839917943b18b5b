/*
 * Exposes admin REST endpoints that list, read, create, update and delete geo server records, all
 * behind JWT bearer authentication and a blocked-token check. Each action first asks the admin
 * access service whether the caller may perform the matching Read, Create, Update or Delete
 * operation on the geo servers admin page, and returns an access-denied response if not. It then
 * calls the geo servers service and turns the returned operation result into an HTTP response
 * through ResponseHelper. Any exception becomes an error response carrying its message. Create and
 * Update also catch a missing-token exception that asks for a redirect, and send the caller to the
 * token endpoint with a callback back to this route.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Responses;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Authentication is limited to the JWT bearer scheme, so cookie or other schemes are not tried for
/// these endpoints.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/admin/geoservers")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Admin Geo servers API")]
public sealed class AdminGeoServersApiController : ControllerBase
{
    /// <summary>
    /// Supplies the localized texts for access-denied, unknown-type and success messages returned
    /// by every action.
    /// </summary>
    private readonly IStringLocalizer<GeoServer> _localizer;
    private readonly IGeoServersService _geoServersService;
    /// <summary>
    /// Decides per operation type whether the current admin may use the geo servers page; every
    /// action calls it before touching the service.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IMapper _mapper;
    private readonly ILogger<AdminGeoServersApiController> _logger;

    public AdminGeoServersApiController(IStringLocalizer<GeoServer> localizer,
        IGeoServersService geoServersService, IAdminAccessRelationshipsService accessService, IMapper mapper,
        ILogger<AdminGeoServersApiController> logger)
    {
        _localizer = localizer;
        _geoServersService = geoServersService;
        _accessService = accessService;
        _mapper = mapper;
        _logger = logger;
    }

    [HttpGet]
    [ProducesResponseType(typeof(List<AdminGeoServerViewModel<IServerSettingViewModel>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        // The access check runs before the try block, so a failure inside the check itself is not
        // turned into an error response here.
        if (!await _accessService.IsMethodAccessible(AdminPageType.GeoServers, AllowOperationType.Read))
            return ResponseHelper.CreateResponse(
                ZaldeTec.Core.Operations.OperationResult.AccessDenied(
                    new System.Exception(_localizer["AccessDenied"].ToString())));
        
        try
        {
            // Only records of type GeoServer are requested, which matches the single view model
            // the mapping below produces.
            var result = await _geoServersService.GetAllAsync(GeoServerType.GeoServer);
            // The lambda supplies the response payload by mapping the service entities to admin
            // view models with settings typed as AdminGeoServerSettingViewModel.
            return ResponseHelper.CreateResponse(result, () =>
            {
                // The type is fixed to GeoServer, so this branch is taken and the exception below
                // is not reached with the current value.
                var tempType = GeoServerType.GeoServer;
                if (tempType == GeoServerType.GeoServer)
                {
                    return _mapper.Map<List<AdminGeoServerViewModel<AdminGeoServerSettingViewModel>>>(result.Result);
                }

                throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
            });
        }
        catch (System.Exception ex)
        {
            // Any failure, including a mapping exception raised while ResponseHelper runs the
            // lambda inside this try, is reported only by its message.
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(AdminGeoServerViewModel<IServerSettingViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id,
        CancellationToken cancellationToken)
    {
        // Read permission is enough for fetching a single record, the same as for the list.
        if (!await _accessService.IsMethodAccessible(AdminPageType.GeoServers, AllowOperationType.Read))
            return ResponseHelper.CreateResponse(
                ZaldeTec.Core.Operations.OperationResult.AccessDenied(
                    new System.Exception(_localizer["AccessDenied"].ToString())));
        try
        {
            // Unlike the list call, this passes the cancellation token so an aborted request can
            // stop the lookup.
            var result = await _geoServersService.GetAsync(id, cancellationToken);
            return ResponseHelper.CreateResponse(result, () =>
            {
                // The record's own type picks the view model; for example, a record whose Type is
                // GeoServer maps to AdminGeoServerViewModel<AdminGeoServerSettingViewModel>, and
                // any other type throws.
                if (result.Result.Type == GeoServerType.GeoServer)
                {
                    return _mapper.Map<AdminGeoServerViewModel<AdminGeoServerSettingViewModel>>(result.Result);
                }

                throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
            });
        }
        catch (System.Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(GeoServerRequest input,
        CancellationToken cancellationToken)
    {
        // Creating needs the Create permission specifically; Read access alone returns access
        // denied.
        if (!await _accessService.IsMethodAccessible(AdminPageType.GeoServers, AllowOperationType.Create))
            return ResponseHelper.CreateResponse(
                ZaldeTec.Core.Operations.OperationResult.AccessDenied(
                    new System.Exception(_localizer["AccessDenied"].ToString())));

        try
        {
            // The service may throw TokenMissingException when a token for an external resource is
            // needed before the server can be saved.
            var result = await _geoServersService.CreateAsync(input, cancellationToken);

            // On success the localized "Created" text is passed along as the response message.
            return ResponseHelper.CreateResponse(result, _localizer["Created"]);
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            // Only exceptions whose Action is Redirect reach here; other actions fall through to
            // the general handler.
            _logger.LogTrace("Redirect to get TGS for external service.");
            // RedirectPreserveMethod keeps the POST method and body, so after obtaining the token
            // the callback can repeat the create; the memory key links the pending request to the
            // stored state.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/admin/geoservers&memoryKey={ex.MemoryKey}");
        }
        catch (System.Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    [HttpPut("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update(int id, GeoServerRequest input,
        CancellationToken cancellationToken)
    {
        // Updating is gated by the Update permission rather than Create.
        if (!await _accessService.IsMethodAccessible(AdminPageType.GeoServers, AllowOperationType.Update))
            return ResponseHelper.CreateResponse(
                ZaldeTec.Core.Operations.OperationResult.AccessDenied(
                    new System.Exception(_localizer["AccessDenied"].ToString())));
        try
        {
            // The route id names the record to change and the body carries the new values.
            var result = await _geoServersService.UpdateAsync(id, input, cancellationToken);
            return ResponseHelper.CreateResponse(result, _localizer["Updating"]);
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            _logger.LogTrace("Redirect to get TGS for external service.");
            // The callback includes the record id so the repeated PUT targets the same server.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/admin/geoservers/{id}&memoryKey={ex.MemoryKey}");
        }
        catch (System.Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id,
        CancellationToken cancellationToken)
    {
        // Deleting requires the Delete permission.
        if (!await _accessService.IsMethodAccessible(AdminPageType.GeoServers, AllowOperationType.Delete))
            return ResponseHelper.CreateResponse(
                ZaldeTec.Core.Operations.OperationResult.AccessDenied(
                    new System.Exception(_localizer["AccessDenied"].ToString())));
        try
        {
            // No token redirect is handled here; any exception from deletion becomes a plain error
            // response.
            var result = await _geoServersService.DeleteAsync(id, cancellationToken);
            return ResponseHelper.CreateResponse(result, _localizer["Deleted"]);
        }
        catch (System.Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }
}
